/*
 * Loads cable temperature monitoring objects and their segments from a MySQL database and exposes
 * them as change-notifying models. GetAllObjects reads one joined row per segment, groups the rows
 * by object id, and builds one DestributedObject per group with one segment for each row. Each
 * property setter on both classes raises PropertyChanged with its own property name. GetSegnent
 * and IsFitsIn then let callers find the segment for a device channel and test whether a distance
 * falls inside it.
 */
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace JalvaRel.Server.Cable
{
    /// <summary>
    /// Класс объекта, на котором осуществляется контроль температуры кабеля. Сегменты в составе объекта могут принадлежать разным терминалам одного типа.
    /// </summary>
    public sealed class DestributedObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        private uint _id = default(uint);
        
        /// <summary>
        /// Наименование объекта
        /// </summary>
        private string _name;

        /// <summary>
        /// Описание объекта
        /// </summary>
        private string _description;

        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        public uint Id 
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        /// <summary>
        /// Наименование объекта
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Описание объекта
        /// </summary>
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        /// <summary>
        /// Перечень сегментов относящихсяь к объекту
        /// </summary>
        private readonly ObservableCollection<DestributedSegment> _segments = new ObservableCollection<DestributedSegment>();

        /// <summary>
        /// The collection is created once and never replaced, so subscribers to its change events
        /// stay attached while segments are added in place.
        /// </summary>
        public ObservableCollection<DestributedSegment> Segments { get { return _segments; } }

        /// <summary>
        /// Returns the first segment whose device id and channel both match, or null when none
        /// does; if several match, the earliest added wins.
        /// </summary>
        public DestributedSegment GetSegnent(uint deviceId, uint deviceChannel)
        {
            return _segments.FirstOrDefault(s => s.DeviceId == deviceId && s.DeviceChannel == deviceChannel);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// The null-conditional call makes this a no-op when nothing is subscribed.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Вывод всех объекдов
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        static public List<DestributedObject> GetAllObjects(string connectionString)
        {
            // Each call opens its own connection and disposes it on return, so the method needs
            // only a valid connection string and keeps no state between calls.
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                // The inner join yields one row per segment, with the object's name aliased as
                // o_name; an object with no segments has no rows and so is absent from the result.
                using (MySqlCommand command = new MySqlCommand(@" SELECT  distributed_segment.*,  distributed_measure_object.s_name AS o_name,  distributed_measure_object.s_description FROM distributed_segment  INNER JOIN distributed_measure_object ON distributed_segment.id_distributed_object = distributed_measure_object.id", connection))
                {
                    List<DestributedObject> result = new List<DestributedObject>();
                    using (DataTable dt = new DataTable())
                    {
                        dt.Load(command);
                        // Groups come out in the order each object id first appears: rows for
                        // objects 5, 3, 5 produce object 5 with two segments, then object 3 with
                        // one.
                        var groups = dt.Rows.Cast<DataRow>().GroupBy(r => Convert.ToUInt32(r["id_distributed_object"]));
                        foreach(var group in groups)
                        {
                            DataRow row = group.FirstOrDefault();
                            if(row != null)
                            {
                                // Name and description come from the group's first row, since the
                                // joined object columns repeat on every row; private fields are
                                // set directly, so no PropertyChanged events fire while loading.
                                DestributedObject destributedObject = new DestributedObject { _id = group.Key, _name = row.GetCellAs<string>("o_name") };

                                // A NULL description column leaves Description null instead of
                                // reading the cell.
                                if(!row.IsNull("s_description"))
                                {
                                    destributedObject._description = row.GetCellAs<string>("s_description");
                                }

                                foreach (var r in group)
                                {
                                    // Each joined row becomes one segment with its id, device,
                                    // channel, range bounds and both factors.
                                    destributedObject._segments.Add(new DestributedSegment
                                    {
                                        Id = r.GetCellAs<uint>("id"),
                                        DeviceChannel = r.GetCellAs<uint>("device_channel"),
                                        DeviceId = r.GetCellAs<uint>("id_device"),
                                        From = r.GetCellAs<double>("segment_start"),
                                        To = r.GetCellAs<double>("segment_end"),
                                        Factor1 = r.GetCellAs<double>("segment_factor_1"),
                                        Factor2 = r.GetCellAs<double>("segment_factor_2")
                                    });
                                }
                                
                                result.Add(destributedObject);
                            }
                        }
                    }
                    return result;
                }
            }
        }
    }


    /// <summary>
    /// Класс сегмента с распределенной измерением
    /// </summary>
    public sealed class DestributedSegment : INotifyPropertyChanged
    {
        private uint _id;
        private uint _deviceId;
        private uint _deviceChannel;
        private double _factor1 = 0.0d;
        private double _factor2 = 0.0d;
        private double _from;
        private double _to;

        public uint Id 
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }
        public uint DeviceId
        {
            get { return _deviceId; }
            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }
        public uint DeviceChannel
        {
            get { return _deviceChannel; }
            set
            {
                _deviceChannel = value;
                OnPropertyChanged("DeviceChannel");
            }
        }
        public double Factor1
        {
            get { return _factor1; }
            set { _factor1 = value; OnPropertyChanged("Factor1"); }
        }
        public double Factor2
        {
            get { return _factor2; }
            set { _factor2 = value; OnPropertyChanged("Factor2"); }
        }
        public double From
        {
            get { return _from; }
            set { _from = value; OnPropertyChanged("From"); }
        }
        public double To
        {
            get { return _to; }
            set { _to = value; OnPropertyChanged("To"); }
        }
        /// <summary>
        /// Tests the half-open range [From, To): with From 0 and To 100, a distance of 0 fits and
        /// 100 does not, and when To is not above From nothing fits.
        /// </summary>
        public bool IsFitsIn(double distance)
        {
            return distance >= _from && distance < _to;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Same pattern as on the object: each setter passes its own property name, and nothing
        /// happens without subscribers.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
