/*
 * Pairs whether microphone sessions could be read with the call apps found.
 */
namespace Calrobex;

sealed record CallActivitySnapshot(bool Available,CallApp[] Apps);
