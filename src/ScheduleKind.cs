/*
 * Kinds of scheduled task the host can fire: restart, backup or chat message.
 */
namespace Wolf
{
    public enum ScheduleKind
    {
        Restart,
        Backup,
        Message
    }
}
