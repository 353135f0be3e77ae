/*
 * Holds one connection point of a JoinItem: its Guid, its position relative to the item, an
 * optional connection Guid and a Connect flag.
 */
using System;

namespace JalvaRel.Circuit.Join
{
    public class JoinItemPoint
    {
        private Guid _id = Guid.NewGuid();
        
        /// <summary>
        /// When true, JoinItem.DrawThis draws no stub for this point.
        /// </summary>
        private bool connect;

        public bool Connect
        {
            get => connect;
            set => connect = value;
        }

        private double _x;

        public double X
        {
            get => _x;
            set => _x = value;
        }

        private double _y;

        public double Y
        {
            get => _y;
            set => _y = value;
        }

        public Guid Id
        {
            get => _id;
            set => _id = value;
        }

        private Guid? _connectionId;

        public Guid? ConnectionId
        {
            get => _connectionId;
            set => _connectionId = value;
        }
    }
}
