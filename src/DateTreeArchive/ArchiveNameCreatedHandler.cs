/*
 * Signature for handlers that may rewrite a computed container name.
 */
namespace Dorvatix.DateTreeArchive
{
    public delegate void ArchiveNameCreatedHandler(ArchiveEventArgs e);
}
