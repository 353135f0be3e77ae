/*
 * Immutable pairing of a group id with its GroupActivityValue, both set only through the
 * constructor.
 */
namespace JalvaRel.Server.DB
{
    public sealed class GroupActivity
    {
        public GroupActivity(GroupActivityValue registerValue, uint groupId)
        {
            this.RegisterValue = registerValue;
            this.GroupId = groupId;
        }

        public GroupActivityValue RegisterValue { get; private set; }

        public uint GroupId { get; private set; }
    }
}
