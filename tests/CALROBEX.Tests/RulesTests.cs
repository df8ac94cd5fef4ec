/*
 * Checks the rules beneath the reminder and the recording: the call-reminder gate traced poll by
 * poll on a fake clock, the timeline's half-volume mix with its missing and late counts, and the
 * repair of a cut WAV journal.
 */
using System.Buffers.Binary;

namespace Calrobex.Tests;

/// <summary>The rules the reminder and the recording rest on.</summary>
public class RulesTests
{
    [Fact]
    public void The_reminder_gate_waits_for_the_onset_cools_down_rearms_after_silence_and_restarts_after_a_jump()
    {
        var gate = new CallReminderGate(new DesktopPreferencesStore(() => null, _ => { }));
        var start = DateTimeOffset.UtcNow;
        double clock = 0;
        // Polls every two seconds for the given time, as TrayReminders does; returns when an offer came.
        double? Offer(double seconds, bool calling, double minutes = 0)
        {
            for (var end = clock + seconds; clock < end; clock += 2)
                if (gate.Update(TimeSpan.FromSeconds(clock), start.AddMinutes(minutes), true, calling ? [CallApps.All[0]] : [], false) != null) return clock;
            return null;
        }

        // Polls run at 0, 2, 4, 6 and 8 seconds, so the offer comes at 8, after the call has been
        // seen for eight seconds. The clock then stands at 8, and the next 30 seconds of calling
        // bring no second offer.
        Assert.Equal(8, Offer(30, true));
        Assert.Null(Offer(30, true));
        Offer(60, false);
        Assert.Null(Offer(30, true));
        Offer(130, false);
        Assert.Null(Offer(30, true, 5));
        Offer(130, false);
        // Three calling polls (418, 420, 422) leave the clock at 424. It then jumps 60 seconds to
        // 484, and the offer comes at 492, so the eight-second wait counts from the resumed poll.
        Offer(6, true, 20);
        clock += 60;
        var resumed = clock;
        Assert.Equal(resumed + 8, Offer(30, true, 20));
    }

    static byte[] Pcm(params short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        // Writes each sample as two little-endian bytes.
        for (var i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), samples[i]);
        return bytes;
    }

    [Fact]
    public void The_timeline_mixes_both_sources_at_half_and_counts_missing_and_late_samples()
    {
        var timeline = new AudioTimeline();
        timeline.Ingest(0, 0, Pcm(16000, 16000, 16000, 16000));
        timeline.Ingest(1, 2, Pcm(8000, 8000));
        // Samples 0 and 1 have only source 0, so 16000 halves to 8000; samples 2 and 3 mix (16000
        // + 8000) / 2 = 12000. Source 1 lacked the first two samples, which gives Missing[1] = 2.
        Assert.Equal(Pcm(8000, 8000, 12000, 12000), timeline.Drain(4));
        Assert.Equal((0L, 2L), (timeline.Missing[0], timeline.Missing[1]));
        timeline.Ingest(0, 3, Pcm(1, 1));
        // Position 3 was already drained, so one of the two samples counts as late.
        Assert.Equal(1L, timeline.Late[0]);
        Assert.Equal(Pcm(0, 0), timeline.Drain(6).Take(4));
    }

    [Fact]
    public void A_journal_is_repaired_to_whole_samples_and_a_foreign_header_is_refused()
    {
        var path = Path.Combine(Files.Temporary(), "cut.wav");
        using (var journal = new WaveJournal(path)) journal.Append(new byte[1000]);
        using (var file = new FileStream(path, FileMode.Append)) file.Write([1, 2, 3], 0, 3);
        WaveJournal.RecoverOwnedFile(path);
        // 1000 data bytes plus 3 foreign bytes make 1003, which is trimmed to 1002 whole samples
        // with the header rewritten to match.
        Assert.Equal([.. WaveJournal.Header(1002), .. new byte[1000], 1, 2], File.ReadAllBytes(path));

        File.WriteAllBytes(path, [.. "RIFX"u8.ToArray(), .. WaveJournal.Header(2).Skip(4), 0, 0]);
        // A header starting "RIFX" instead of the one Header writes is refused rather than
        // rewritten.
        Assert.Throws<InvalidDataException>(() => WaveJournal.RecoverOwnedFile(path));
    }
}
