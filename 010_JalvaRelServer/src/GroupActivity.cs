/*
 * Immutable pairing of a parsed register condition with a group id; both values are set only by
 * the constructor.
 */
namespace JalvaRel.Server.DB
{
    public sealed class GroupActivity
    {
        public GroupActivity(GroupActivityValue registerValue, long groupId)
        {
            RegisterValue = registerValue;
            GroupId = groupId;
        }

        public GroupActivityValue RegisterValue { get; private set; }
        public long GroupId { get; private set; }
    }
}
