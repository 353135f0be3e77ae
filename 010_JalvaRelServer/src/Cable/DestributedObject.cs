/*
 * Reads distributed measuring objects and their segments from MySQL and exposes them as bindable
 * objects. GetAllObjects runs one joined query and groups the rows by object id. It builds one
 * DestributedObject per group and adds one DestributedSegment per row to its Segments. Each
 * property setter raises PropertyChanged, and Segments is an ObservableCollection that reports
 * additions and removals. Callers then find a segment by device and channel through GetSegnent,
 * and IsFitsIn tells whether a distance lies inside a segment's range.
 */
using netExtensionLib.Sql;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace JalvaRel.Server.Cable
{
    public class DestributedObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Opens its own connection for each call and builds the whole list before the connection
        /// is disposed.
        /// </summary>
        public static List<DestributedObject> GetAllObjects(string connectionString)
        {
            using (var cnn = new MySqlConnection(connectionString))
            {
                cnn.Open();
                // The inner join drops objects that have no segment rows. Each returned row
                // carries all segment columns plus the object's name and description, so those
                // repeat on every row of the same object.
                using (var cmd = new MySqlCommand(" SELECT " +
                                                  " distributed_segment.*, " +
                                                  " distributed_measure_object.s_name AS o_name, " +
                                                  " distributed_measure_object.s_description FROM distributed_segment " +
                                                  " INNER JOIN distributed_measure_object ON distributed_segment.id_distributed_object = distributed_measure_object.id"
                                                  , cnn))
                {
                    var retval = new List<DestributedObject>();
                    using (var table = new DataTable())
                    {
                        table.Load(cmd);
                        // GroupBy keeps the order in which object ids first appear and keeps row
                        // order inside each group. Example: rows for objects 7, 7, 3 give object 7
                        // with two segments, then object 3 with one.
                        foreach (var rows in table.Rows.Cast<DataRow>().GroupBy(r => Convert.ToUInt32(r["id_distributed_object"])))
                        {
                            var first = rows.FirstOrDefault();
                            if (first != null)
                            {
                                // Name and description are taken from the first row only, since
                                // they repeat across the group.
                                var o = new DestributedObject
                                {
                                    Id = rows.Key,
                                    Name = first.GetCellAs<string>("o_name")
                                };
                                // A NULL description leaves Description null instead of reading
                                // the cell.
                                if (!first.IsNull("s_description"))
                                {
                                    o.Description = first.GetCellAs<string>("s_description");
                                }
                                foreach (var r in rows)
                                {
                                    // Segments are appended in row order with no check for
                                    // duplicate device and channel pairs.
                                    o.Segments.Add(new DestributedSegment
                                    {
                                        Id = r.GetCellAs<uint>("id"),
                                        DeviceChannel = r.GetCellAs<uint>("device_channel"),
                                        DeviceId = r.GetCellAs<uint>("id_device"),
                                        From = r.GetCellAs<double>("segment_start"),
                                        To = r.GetCellAs<double>("segment_end"),
                                        Factor1 = r.GetCellAs<double>("segment_factor_1"),
                                        Factor2 = r.GetCellAs<double>("segment_factor_2"),
                                    });
                                }

                                retval.Add(o);
                            }
                        }
                    }
                    return retval;

                }
            }
        }

        /// <summary>
        /// Created once and never replaced, so handlers attached to its CollectionChanged stay
        /// attached for the object's lifetime.
        /// </summary>
        private readonly ObservableCollection<DestributedSegment> _segments
            = new ObservableCollection<DestributedSegment>();

        private uint _id;

        private string _name;

        private string _description;

        /// <summary>
        /// These setters, and those in DestributedSegment, raise PropertyChanged on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public uint Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public ObservableCollection<DestributedSegment> Segments => _segments;

        /// <summary>
        /// Returns the first segment in collection order whose device id and channel both match, or
        /// null when none does. When pairs repeat, the earliest added segment wins.
        /// </summary>
        public DestributedSegment GetSegnent(uint deviceId, uint deviceChannel) => _segments.FirstOrDefault(s => s.DeviceId == deviceId && s.DeviceChannel == deviceChannel);

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Holds one distributed_segment row: its device id and channel, its From–To range and two
    /// factors.
    /// </summary>
    public sealed class DestributedSegment : INotifyPropertyChanged
    {
        private uint _id;

        private uint _deviceId;

        private uint _deviceChannel;

        private double _factor1;

        private double _factor2;

        private double _from;

        private double _to;

        public uint Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        public uint DeviceId
        {
            get => _deviceId;
            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }

        public uint DeviceChannel
        {
            get => _deviceChannel;
            set
            {
                _deviceChannel = value;
                OnPropertyChanged("DeviceChannel");
            }
        }

        public double Factor1
        {
            get => _factor1;
            set
            {
                _factor1 = value;
                OnPropertyChanged("Factor1");
            }
        }

        public double Factor2
        {
            get => _factor2;
            set
            {
                _factor2 = value;
                OnPropertyChanged("Factor2");
            }
        }

        public double From
        {
            get => _from;
            set
            {
                _from = value;
                OnPropertyChanged("From");
            }
        }

        public double To
        {
            get => _to;
            set
            {
                _to = value;
                OnPropertyChanged("To");
            }
        }

        /// <summary>
        /// Uses a half-open range [From, To). With From 100 and To 200, both 100 and 199.9 fit but
        /// 200 does not, so adjacent segments 100–200 and 200–300 never both claim 200. If From is
        /// not below To, nothing fits.
        /// </summary>
        public bool IsFitsIn(double distance)
        {
            return distance >= _from && distance < _to;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
