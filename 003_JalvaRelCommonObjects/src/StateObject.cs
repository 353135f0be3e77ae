/*
 * Defines state codes from undefined (-1) through alarm (2), change actions, and the state-added
 * event delegate.
 */
namespace JalvaRel.CommonObjects
{
    public static class StateType
    {
        public const int UNDEFINED = -1;
        public const int OK = 0;
        public const int WARNING = 1;
        public const int ALARM = 2;
    }

    public enum ChangeAction { Add, Remove, Update, }

    public delegate void StateAddedEventHandler(object sender, StateAddedEventArgs e);
}
