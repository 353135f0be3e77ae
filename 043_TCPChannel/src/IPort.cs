namespace TCPChannel
{
    /// <summary>
    /// A byte port that can be switched on and off; reads arrive by event on the port's thread.
    /// </summary>
    public interface IPort
    {
        bool Active { get; set; }
        object PortObj { get; set; }
        object Tag { get; set; }

        event ChangeActive ChangeActive;
        event Error Error;
        event ReadData ReadData;

        void WriteData(byte[] buffer);
    }
}
