/*
 * Holds viewing progress; Recent turns true once WatchedMs reaches 300000.
 */
using System.Web.Script.Serialization;

public sealed class WatchRecord
{
    public long WatchedMs;
    public long LastViewed;
    public long Position;
    public bool Recent { get { return WatchedMs >= 300000; } }
}
