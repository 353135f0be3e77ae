/*
 * Represents one event and its chain of receipt states, and exposes display-ready values derived
 * from them. States accumulate through AddState, and LastState, CurrentState, LastStateTime and
 * FullyConfirned are computed from that collection on every read. For owner types other than 3,
 * FullName and Description need a path to the signal. That path is resolved lazily on a background
 * task through DataSourceAdapter and then announced via OnPropertyChangedSync, so bound views
 * refresh once it is known. Finalized and CreationTime together give the event duration.
 */
namespace JalvaRel.CommonObjects
{
    using JalvaRel.CommonInterfaces;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Linq;

    /// <summary>
    /// Событие или квитанция
    /// </summary>
    [Serializable]
    public class Message : BaseDbObject
    {
        public Message()
        {
        }

        /// <summary>
        /// Синхронизация состояний с потоком представления
        /// </summary>
        /// <param name="propertyName">Имя измениного свойства</param>
        private void OnPropertyChangedSync(string propertyName)
        {
            // Without a dispatcher the notification is raised on the calling thread; with one it
            // is marshalled to the main thread, which matters because GetPathToSignal runs on a
            // thread-pool task.
            if (Dispatcher == null)
            {
                OnPropertyChanged(propertyName);
            }
            else
            {
                Dispatcher.RunInMainThread(new Action<string>(name => OnPropertyChanged(name)), propertyName);
            }
        }

        /// <summary>
        /// Диспетчер синхронизации с потоком представления
        /// </summary>
        public static ISyncDispatcher Dispatcher { get; set; }

        /// <summary>
        /// Состояния сообщения
        /// </summary>
        public DbItemCollection<MessageState> States
        {
            get { return _states; }
        }

        /// <summary>
        /// Created empty and never replaced, so States is never null.
        /// </summary>
        private readonly DbItemCollection<MessageState> _states = new DbItemCollection<MessageState>(false);

        public object TempId { get; set; }

        /// <summary>
        /// Группа событий (соединения с оборудованием, оборудование, связь и т.д.)
        /// </summary>
        public string Group
        {
            get { return _group; }
            set
            {
                _group = value;
                OnPropertyChanged("Group");
            }
        }
        private string _group;

        /// <summary>
        /// Устройство
        /// </summary>
        public string Device
        {
            get { return _device; }
            set
            {
                _device = value;
                OnPropertyChanged("Device");
            }
        }
        private string _device;

        /// <summary>
        /// Объект, извращающий событие
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Информационное сообщение
        /// </summary>
        public bool InfoEnabled
        {
            get
            {
                // _ownerType starts at int.MinValue, so a message whose OwnerType was never set is
                // not informational.
                return _ownerType == 3;
            }
        }

        public long DeviceId
        {
            get { return _deviceId; }
            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }
        private long _deviceId;

        public string FullName
        {
            get
            {
                // Owner type 3 shows only Name. For other types, a read with no cached path starts
                // a background lookup and returns just Name; once the lookup raises FullName,
                // later reads return Name/path.
                if (OwnerType == 3)
                {
                    return Name;
                }
                else
                    if (string.IsNullOrEmpty(_pathToSignal))
                    {
                        Task.Factory.StartNew(new Action(GetPathToSignal));
                    }
                    else
                    {
                        return Name + "/" + _pathToSignal;
                    }
                return Name;
            }
        }

        public string Description
        {
            get
            {
                // Until the path is resolved the fallback is Device/Group, e.g. Device "D1" and
                // Group "Link" give "D1/Link"; owner type 3 has no description.
                if (OwnerType == 3)
                {
                    return null;
                }
                else
                    if (string.IsNullOrEmpty(_pathToSignal))
                    {
                        Task.Factory.StartNew(new Action(GetPathToSignal));
                    }
                    else
                    {
                        return _pathToSignal;
                    }
                return Device + "/" + Group;
            }
        }

        private string _pathToSignal;

        /// <summary>
        /// Finds the signal whose id equals OwnerId among all root objects, then builds the path
        /// from its group's full name, the device name and the device owner's name, joined with
        /// "/". Any exception is caught, so the background task ends quietly and the path stays
        /// empty, which lets a later read try again.
        /// </summary>
        private void GetPathToSignal()
        {
            try
            {
                if (string.IsNullOrEmpty(_pathToSignal))
                {
                    List<GeoObject> objects = DataSourceAdapter.Current.GetRootObjects();
                    if (objects == null)
                    {
                        return;
                    }
                    Signal signal = objects.GetSignalById(_ownerId);
                    if (signal == null)
                    {
                        return;
                    }
                    List<string> strings = signal.Owner.GetFullName().ToList();
                    Device device = signal.Device;
                    GeoObject owner = device.Owner;
                    _pathToSignal = string.Join("/", strings) + "/" + device.Name + "/" + owner.Name;
                }
                // Raised even when an earlier task already set the path, so both dependent
                // properties refresh.
                OnPropertyChangedSync("Description");
                OnPropertyChangedSync("FullName");
            }
            catch { }
        }

        public long ObjectId
        {
            get { return _objectId; }
            set
            {
                _objectId = value;
                OnPropertyChanged("ObjectId");
            }
        }
        private long _objectId;

        public string ObjectPath
        {
            get { return _objectPath; }
            set
            {
                _objectPath = value;
                OnPropertyChanged("ObjectPath");
            }
        }
        private string _objectPath;

        public int OwnerType
        {
            get { return _ownerType; }
            set
            {
                _ownerType = value;
                OnPropertyChanged("OwnerType");
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises no change notification.
        /// </summary>
        public long OwnerId
        {
            get { return _ownerId; }
            set
            {
                _ownerId = value;
            }
        }
        private long _ownerId;

        /// <summary>
        /// Время создания сообщения
        /// </summary>
        public DateTime CreationTime
        {
            get { return _creationTime; }
            set
            {
                _creationTime = value;
                OnPropertyChanged("CreationTime");
            }
        }

        public string FinalizedText
        {
            get
            {
                if (Finalized.HasValue)
                {
                    return Finalized.Value.ToString();
                }
                return null;
            }
        }

        /// <summary>
        /// Время удаления сообщения
        /// </summary>
        public DateTime? Finalized
        {
            get { return _finalized; }
            set
            {
                _finalized = value;
                OnPropertyChanged("Finalized");
                // Lenght is derived from Finalized, so its binding is refreshed here too.
                OnPropertyChanged("Lenght");
            }
        }

        private DateTime? _finalized = null;

        /// <summary>
        /// Положение последней квитанции
        /// </summary>
        public DateTime LastStateTime
        {
            get
            {
                // Takes the last state in collection order, whereas LastState sorts by Time first;
                // with no states the result is DateTime.MinValue.
                var state = States.LastOrDefault();
                if (state != null)
                {
                    return state.Time;
                }
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Все уставки
        /// </summary>
        public IEnumerable<Setpoint> Setpoints
        {
            get
            {
                return _setpoints;
            }
            set
            {
                // The sequence is copied into an array, so later changes to the source are not
                // seen; a null value makes ToArray throw.
                _setpoints = value.ToArray();
                OnPropertyChanged("Setpoints");
            }
        }

        /// <summary>
        /// Последнее положение сообщения
        /// </summary>
        public int CurrentState
        {
            get
            {
                var state = LastState;
                if (state != null)
                {
                    return state.State;
                }
                return 0;
            }
        }

        /// <summary>
        /// Последняя квитанция
        /// </summary>
        public MessageState LastState
        {
            get
            {
                // Sorts on every read; among states with equal Time, the one added later wins
                // because OrderBy is stable.
                return States.OrderBy(s => s.Time).LastOrDefault();
            }
        }

        /// <summary>
        /// Продолжительность события
        /// </summary>
        public TimeSpan? Lenght
        {
            get
            {
                // Example: created at 10:00 and finalized at 10:05 gives 00:05:00; the value is
                // null while the event is open.
                return Finalized.HasValue ? Finalized - CreationTime : null;
            }
        }

        public string LenghtText
        {
            get
            {
                return Lenght.HasValue ? Lenght.ToString() : null;
            }
        }

        /// <summary>
        /// Флаг, показывающий подтверждены ли все квитанции событий
        /// Значение True возвращается в том и только том случае, если нет квитанций без подтверждения
        /// и есть хотя бы одна квитанция с ненулевым состоянием
        /// </summary>
        public bool FullyConfirned
        {
            get
            {
                // Example: states 0, 1 and 2 with only the 2 confirmed give all = 2 and confirmed
                // = 1, so false; states that are all 0 give all = 0, so false.
                var states = States.Where(s => s.State != 0);
                int all = states.Count();
                int confirmed = states.Count(s => s.UserReact != null);
                return all != 0 && all == confirmed;
            }
        }

        /// <summary>
        /// Добавить новое состояние
        /// </summary>
        /// <param name="state"></param>
        public void AddState(MessageState state)
        {
            States.Add(state);
            // Only LastState is announced; the other state-derived properties are recomputed on
            // their next read.
            OnPropertyChanged("LastState");
        }

        private int _ownerType = int.MinValue;

        /// <summary>
        /// A message created without an explicit time is stamped with the local time of
        /// construction.
        /// </summary>
        private DateTime _creationTime = DateTime.Now;

        private Setpoint[] _setpoints = new Setpoint[0];
    }
}
