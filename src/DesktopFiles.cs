namespace Calrobex;

/// <summary>
/// The file access every store goes through: no links, bounded reads, whole-file writes.
/// </summary>
static class DesktopFiles
{
    public static void Initialize(string directory)=>Directory.CreateDirectory(directory);
    /// <summary>
    /// Opens an existing file read-only or read-write; shared lets others read, write and delete it
    /// meanwhile. A link or a file longer than maxBytes is refused.
    /// </summary>
    public static FileStream Open(string path,long maxBytes,bool writable=false,bool shared=false)
    {
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked file");
        var file=new FileStream(path,FileMode.Open,writable?FileAccess.ReadWrite:FileAccess.Read,shared?FileShare.ReadWrite|FileShare.Delete:FileShare.Read);
        if(file.Length>maxBytes){file.Dispose();throw new IOException("File too large");}
        return file;
    }
    /// <summary>
    /// createOnly fails when the file exists; otherwise a flushed temporary file beside it replaces
    /// it, so a crash leaves either the old or the new content.
    /// </summary>
    public static void Write(string path,byte[] bytes,bool createOnly)
    {
        var temp=createOnly?path:path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){file.Write(bytes,0,bytes.Length);file.Flush(true);}
            if(!createOnly)File.Move(temp,path,true);
        }
        finally{if(!createOnly&&File.Exists(temp))File.Delete(temp);}
    }
}
