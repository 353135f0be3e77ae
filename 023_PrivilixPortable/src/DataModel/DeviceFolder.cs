/*
 * Models one folder of a device's on-disk tree. Each DeviceFolder maps to a directory under the
 * device's ActualDirectory. That directory holds measurement files named by tick count and the
 * attributes.xml, connection.xml and description.txt side files. CreateChildren walks the
 * directories recursively and loads measures and settings on background tasks, while UI-facing
 * changes go through the device's Dispatcher. Device reads go through a lazily built
 * Function73Reader or Modbus user functions; the reader's results reach event handlers that write
 * files under _ioLock and then add entries to Measures on the dispatcher. Attributes are resolved
 * up or down the folder tree, drive route export and import, and sibling order is kept in a custom
 * document property.
 */
using JalvaRel.Data;
using JalvaRel.Data.RFM;
using JalvaRel.IO;
using JalvaRel.IO.F73;
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Server.Routes;
using DSOFile;
using Privilix.Portable.CustomReaders;
using Privilix.Portable.Export;
using netExtensionLib.Collections;
using netExtensionLib.Xml;
using Modbus;
using Modbus.Device;
using Modbus.Message;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace Privilix.Portable.DataModel
{
    public sealed partial class DeviceFolder : INotifyPropertyChanged, IComparable, IDeviceConnection, IDeviceType, IFolder
    {
        #region Help classes

        /// <summary>
        /// Name of the custom document property that stores a folder's sort position;
        /// GetNtfsAttribute reads it and SetSortOrderAsync writes it.
        /// </summary>
        public const string SORTORDER_N_A = "CUSTOM_SORT_ORDER";
        /// <summary>
        /// Pattern built once from the platform's invalid file-name characters and used by every
        /// MakeValidFileName call.
        /// </summary>
        static readonly string INVALIDREGSTR = GetRegexString();

        #region Ef73

        /// <summary>
        /// Created on first access with its Result, ProgressChanged and Error handlers attached, so
        /// the handlers are subscribed once per folder; ReadRange and both ReadOne overloads also
        /// lock on this instance so reads of one folder do not overlap.
        /// </summary>
        internal Function73Reader F73Reader
        {
            get
            {
                if (_f73Reader == null)
                {
                    _f73Reader = new Function73Reader();
                    _f73Reader.Result += _f73Reader_Result;
                    _f73Reader.ProgressChanged += _f73Reader_ProgressChanged;
                    _f73Reader.Error += _f73Reader_Error;
                }
                return _f73Reader;
            }
        }

        private Function73Reader _f73Reader;
        /// <summary>
        /// Cached sort position; it is null both before loading and when nothing is stored, which
        /// is why _orderRecieved separately records that the disk lookup has already been made.
        /// </summary>
        private int? _sortOrder;
        private bool _orderRecieved;

        #endregion

        #region Channels

        /// <summary>
        /// Возвращает тип оборудования
        /// </summary>
        /// <returns></returns>
        public GeneralEquipmentType GetEquipmentType()
        {
            // Reads EQType from this folder or the nearest ancestor that has it and parses it as
            // an integer; a missing or unparsable value yields int.MinValue cast to the enum, so
            // callers must test for that sentinel rather than for null.
            try
            {
                string st = GetAttributeUp("EQType");
                if (string.IsNullOrEmpty(st))
                {
                    return (GeneralEquipmentType)int.MinValue;
                }

                return (GeneralEquipmentType)Convert.ToInt32(st);
            }
            catch
            {
                return (GeneralEquipmentType)int.MinValue;
            }
        }

        /// <summary>
        /// Serializes the names into the CHANNELNAME attribute and writes attributes.xml at once.
        /// </summary>
        public void SetChannelNames(ChannelNameCollection channelNames)
        {
            AddAttribute("CHANNELNAME", channelNames.StringSerializeAs());
            SaveAttributes();
        }

        public ChannelNameCollection GetChannelNames()
        {
            try
            {
                // Uses GetAttributeUp, so a folder without its own names inherits the nearest
                // ancestor's; null means none stored or the stored text failed to deserialize.
                string st = GetAttributeUp("CHANNELNAME");
                if (string.IsNullOrEmpty(st))
                {
                    return null;
                }

                return st.StringDeserializeAs<ChannelNameCollection>();
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region F73

        private void _f73Reader_Error(object sender, JalvaRel.IO.Core.ReaderErrorEventArgs e)
        {
            try
            {
                // Reader errors are forwarded to the shared error sink; a failure while reporting
                // is swallowed so nothing escapes the reader's event.
                ErrorSync.Factory.OnDataReadError(e.Exception);
            } catch { }
        }

        /// <summary>
        /// Guards this folder's file work (attributes, description, measurement writes, directory
        /// create and delete, the sort property) between the UI thread and the background tasks
        /// started in this class.
        /// </summary>
        private readonly object _ioLock = new object();

        #endregion

        /// <summary>
        /// Smallest progress value, used to mean a read has started: it is above zero so
        /// ProgressVisible shows the bar, and SetProgress passes it without the rounding check.
        /// </summary>
        public const double MINPROGRESS = 0.000000001;

        private double _progress;
        private ConnectionSettings _selectedConnection;
        private Color? _highlight;
        private float _opacity = 1f;

        #endregion

        /// <summary>
        /// Contents of attributes.xml; null means the file was not loaded or does not exist, and
        /// the Up and Down lookups then pass over this folder.
        /// </summary>
        private FolderAttributeCollection _attributes;

        /// <summary>
        /// Only links the folder into the tree; nothing is read from or created on disk until
        /// CreateChildren or CreateSelf is called.
        /// </summary>
        public DeviceFolder(PortableDevice device, DeviceFolder folder)
        {
            ParentDevice = device;
            ParentFolder = folder;
            _allChildren = new AllChildren(this);
        }

        /// <summary>
        /// A top-level folder of the device.
        /// </summary>
        public DeviceFolder(PortableDevice device)
            : this(device, null)
        {
        }

        /// <summary>
        /// Follows ParentFolder links to the folder directly under the device.
        /// </summary>
        public DeviceFolder GetTopFolder()
        {
            if (ParentFolder == null)
            {
                return this;
            }

            return ParentFolder.GetTopFolder();
        }

        /// <summary>
        /// Always reports Visible; assigned values are ignored.
        /// </summary>
        [XmlIgnore]
        public Visibility IsVisible
        {
            get
            {
                return Visibility.Visible;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gives the folder an ID attribute when it has none, taken from its sanitized name, then
        /// replaces any ROUTE or ROUTE POINT marker with routeKey set to "1" and writes
        /// attributes.xml. Example: a folder "a:b" without an ID gets ID "a_b". The returned ID
        /// becomes the route or point name.
        /// </summary>
        public static string SetRouteAttributes(DeviceFolder folder, string routeKey)
        {
            string id = folder.GetAttribute("ID");
            if (string.IsNullOrEmpty(id))
            {
                id = MakeValidFileName(folder.Name);
                folder.FolderId = id;
            }

            folder.RemoveAttrebute("ROUTE");
            folder.RemoveAttrebute("ROUTE POINT");
            folder.AddAttribute(routeKey, "1");
            folder.SaveAttributes();
            return id;
        }

        public List<Route> GetRoutes()
        {
            return GetRoutes(this);
        }

        /// <summary>
        /// Each direct child of folder becomes a Route named by its ID, and each deeper descendant
        /// becomes a RoutePoint; every folder in the subtree is marked and has its attributes.xml
        /// rewritten along the way.
        /// </summary>
        public static List<Route> GetRoutes(DeviceFolder folder)
        {
            List<Route> routes = new List<Route>();
            string id;
            foreach (DeviceFolder sub in folder.Children)
            {
                id = SetRouteAttributes(sub, "ROUTE");

                Route route = new Route { Name = id };
                routes.Add(route);

                ExtendPointCreate(route, null, sub);
            }

            // Second pass over all points: parameters are looked up with GetAttributeUp, so a
            // point without its own ROUTE POINT PARAMS takes the nearest ancestor's; a value that
            // fails to deserialize leaves the point's parameters as they were.
            foreach (RoutePoint point in routes.SelectMany(r => r.GetInternalPoints()))
            {
                DeviceFolder pointFolder = point.Tag as DeviceFolder;
                if (pointFolder != null)
                {
                    try
                    {
                        string routePointParamSt = pointFolder.GetAttributeUp("ROUTE POINT PARAMS");
                        if (string.IsNullOrEmpty(routePointParamSt))
                        {
                            continue;
                        }

                        point.Parameters = routePointParamSt.StringDeserializeAs<RoutePointParamList>();
                    }
                    catch
                    {
                    }
                }
            }

            return routes;
        }

        /// <summary>
        /// Reads a custom document property on this folder's path, matching its name
        /// case-insensitively. It returns null when the property is missing or null, or when
        /// opening fails. The property set is closed without saving in every case.
        /// </summary>
        private object GetNtfsAttribute(string key)
        {
            lock (_ioLock)
            {
                try
                {
                    OleDocumentProperties properties = new OleDocumentProperties();
                    try
                    {
                        // The second argument opens the property set read-only.
                        properties.Open(GetFullPath(), true, dsoFileOpenOptions.dsoOptionDefault);
                        foreach (CustomProperty property in properties.CustomProperties)
                        {
                            if (property.Name.ToLowerInvariant() == key.ToLowerInvariant())
                            {
                                object value = property.Value;
                                if (value != null)
                                {
                                    return value;
                                }

                                return null;
                            }
                        }

                        return null;
                    }
                    finally
                    {
                        properties.Close(false);
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Top-level folders are ordered by the device, not by a stored position, so only nested
        /// folders can be sorted.
        /// </summary>
        public bool CanSort
        {
            get
            {
                return ParentFolder != null;
            }
        }

        public int? SortOrder
        {
            get
            {
                try
                {
                    if (ParentFolder == null)
                    {
                        return null;
                    }

                    // The disk read happens at most once per folder: the flag is set before
                    // reading, so a missing property or failed read is not retried on later gets.
                    if (!_sortOrder.HasValue && !_orderRecieved)
                    {
                        _orderRecieved = true;
                        object value = GetNtfsAttribute(SORTORDER_N_A);
                        if (value != null)
                        {
                            _sortOrder = Convert.ToInt32(value);
                        }
                    }

                    return _sortOrder;
                }
                catch
                {
                    return _sortOrder;
                }
            }
            // An unchanged value or a top-level folder is ignored; otherwise the cached value
            // changes immediately and the property write is done on a background task.
            set
            {
                if (_sortOrder == value || ParentFolder == null)
                {
                    return;
                }

                _sortOrder = value;
                Task.Factory.StartNew(SetSortOrderAsync);
            }
        }

        /// <summary>
        /// Writes the cached order, or null to clear it; failures are swallowed, so the value in
        /// memory can differ from the one on disk.
        /// </summary>
        private void SetSortOrderAsync()
        {
            try
            {
                if (_sortOrder.HasValue)
                {
                    SetNtfsAttribute(SORTORDER_N_A, _sortOrder.Value);
                }
                else
                {
                    SetNtfsAttribute(SORTORDER_N_A, null);
                }
            }
            catch
            {
            }
        }

        public DeviceTypeOwner DeviceTypeOwner
        {
            get
            {
                return DeviceTypeOwner.Folder;
            }
        }

        public bool CanExport
        {
            get
            {
                // Whether export is possible is decided by the registered export handlers for this
                // folder.
                return ExportHandlerCollection.CanExport(this);
            }
        }

        /// <summary>
        /// Consumes the caller's list from the front, so the list is emptied as levels are walked.
        /// Each level is found by case-insensitive name among Children or created, and the deepest
        /// folder is returned. Example: ["A","B"] under a folder with child "a" but no "B" reuses
        /// "a" and creates "B" inside it. If creating a level fails, the remaining names are
        /// dropped and the current folder is returned.
        /// </summary>
        public DeviceFolder BuildStructure(List<string> directories)
        {
            if (directories.Count == 0)
            {
                return this;
            }

            string folderName = MakeValidFileName(directories[0]);
            directories.RemoveAt(0);

            var folder = Children.FirstOrDefault(c => c.Name.ToLowerInvariant() == folderName.ToLowerInvariant());
            if (folder == null)
            {
                // Invoke runs the creation synchronously on the dispatcher thread, so Children is
                // changed there while this method keeps walking with the result.
                folder = ParentDevice.Dispatcher.Invoke(new Func<string, DeviceFolder>(AddFolderSync), folderName) as DeviceFolder;
                if (folder == null)
                {
                    return this;
                }
            }

            return folder.BuildStructure(directories);
        }

        /// <summary>
        /// The folder is added to Children before its directory is created; any failure returns
        /// null, which BuildStructure treats as the end of the walk.
        /// </summary>
        private DeviceFolder AddFolderSync(string name)
        {
            try
            {
                DeviceFolder dir = new DeviceFolder(ParentDevice, this) { Name = name };
                Children.Add(dir);
                dir.CreateSelf();
                return dir;
            } catch
            {
            }
            return null;
        }

        /// <summary>
        /// Progress is ignored after an abort and while a ReadOne runs; a reported 0 is turned into
        /// MINPROGRESS so the bar appears at the start of a read.
        /// </summary>
        private void _f73Reader_ProgressChanged(object sender, JalvaRel.IO.F73.F73ProgressEventArgs e)
        {
            try
            {
                if (IsAborted)
                {
                    return;
                }
                if (!_canHandleProgress)
                {
                    return;
                }

                SetProgress(e.Progress == 0 ? MINPROGRESS : e.Progress);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips values equal to the current one at two decimals, except MINPROGRESS, which always
        /// goes through. Example: with _progress at 0.421, 0.424 rounds to the same 0.42 and is
        /// dropped, while 0.426 rounds to 0.43 and is queued. The assignment runs on the device
        /// dispatcher.
        /// </summary>
        public void SetProgress(double progress)
        {
            if (progress != MINPROGRESS)
            {
                if (Math.Round(progress, 2) == Math.Round(_progress, 2))
                {
                    return;
                }
            }

            ParentDevice.Dispatcher.BeginInvoke(new Action<double>(
                delegate (double value)
                {
                    Progress = value;
                }), progress);
        }
        private static string GetRegexString()
        {
            // Invalid characters are escaped so they can sit inside the character classes below.
            string forbidden = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            // The first alternative matches trailing dots together with any invalid characters
            // just before them; the second matches any run of invalid characters. Each match is
            // replaced by one underscore.
            return string.Format("([{0}]*\\.+$)|([{0}]+)", forbidden);
        }

        /// <summary>
        /// Example: "a:b." becomes "a_b_", with the colon replaced by the second alternative and
        /// the trailing dot by the first.
        /// </summary>
        public static string MakeValidFileName(string name)
        {
            return Regex.Replace(name, INVALIDREGSTR, "_");
        }

        /// <summary>
        /// Moves every measurement file of the subtree into this folder's directory, then deletes
        /// all subfolders. This folder's own measures map to their existing path and are skipped by
        /// the File.Exists test. A file whose name already exists here stays in its subfolder and
        /// is deleted with it.
        /// </summary>
        public void Join()
        {
            string path = GetFullPath();
            // Materialized first because the loop removes and adds entries in the Measures
            // collections being walked.
            foreach (MeasureInfo info in GetAllFolders().SelectMany((DeviceFolder f) => f.Measures).ToArray())
            {
                string newPath = Path.Combine(path, Path.GetFileName(info.FileName));
                if (!File.Exists(newPath))
                {
                    File.Move(info.FileName, newPath);
                    info.Parent.Measures.Remove(info);
                    info.Parent = this;
                    Measures.Add(info);
                }
            }

            // The direct children are deleted, each with its subtree, and the list is materialized
            // before deleting, because Delete removes folders from Children.
            foreach (DeviceFolder d in Children.ToArray())
            {
                d.Delete();
            }

            Children.Clear();
        }

        /// <summary>
        /// Moves this folder's measures into new subfolders, one per day, week or month, in time
        /// order, then renumbers children by newest measure. A new period begins when a measure is
        /// at or after the current period's end. Example in Week mode: measures on days 3, 5 and 11
        /// of a month give one folder for days 3 to 9 and a new one starting on day 11. Weeks start
        /// at their first measure's day, not on a fixed weekday.
        /// </summary>
        public void Split(SplitMode mode)
        {
            if (Measures.Count == 0)
            {
                return;
            }

            DateTime begin = DateTime.MinValue;
            DateTime end = DateTime.MinValue;
            string time = string.Empty;
            string folderName = string.Empty;
            DeviceFolder folder = null;

            // Periods are opened going forward only, so each measure has to come no earlier than
            // the previous one.
            MeasureInfo[] measures = Measures.OrderBy((MeasureInfo m) => m.Time).ToArray();
            DateTime date = measures[0].Time;
            foreach (MeasureInfo info in measures)
            {
                if (begin == DateTime.MinValue || info.Time >= end)
                {
                    date = info.Time;

                    switch (mode)
                    {
                        case SplitMode.Day:
                            begin = new DateTime(date.Year, date.Month, date.Day);
                            end = begin.AddDays(1d);

                            // The text depends on the current culture; MakeValidFileName turns
                            // characters such as '/' into '_'.
                            folderName = MakeValidFileName(begin.ToShortDateString());
                            string newPath = Path.Combine(GetFullPath(), folderName);
                            break;
                        case SplitMode.Week:
                            begin = new DateTime(date.Year, date.Month, date.Day);
                            end = begin.AddDays(7d);

                            // The label shows the last day included, one day before the exclusive
                            // end.
                            folderName = MakeValidFileName(string.Format("{0} - {1}", begin.ToShortDateString(), end.Subtract(TimeSpan.FromDays(1d)).ToShortDateString()));
                            string newPath2 = Path.Combine(GetFullPath(), folderName);
                            break;
                        case SplitMode.Month:
                            // A month period always begins on the first of the month of its first
                            // measure.
                            begin = new DateTime(date.Year, date.Month, 1);
                            end = begin.AddMonths(1);

                            folderName = MakeValidFileName(string.Format("{0} - {1}", begin.ToShortDateString(), end.Subtract(TimeSpan.FromDays(1d)).ToShortDateString()));
                            string newPath3 = Path.Combine(GetFullPath(), folderName);
                            break;
                    }

                    // Every new period gets its own folder; the directory is created before the
                    // folder is added to Children.
                    folder = new DeviceFolder(ParentDevice, this) { Name = folderName };
                    folder.CreateSelf();
                    Children.Add(folder);
                }

                // The source path is read before Parent is reassigned; the move target is
                // info.FileName read after the reassignment.
                string oldPath = info.FileName;

                Measures.Remove(info);
                folder.Measures.Add(info);
                info.Parent = folder;

                File.Move(oldPath, info.FileName);
            }

            SortInternals();
        }

        /// <summary>
        /// Clears the stored order of each direct child, which removes the property on disk in the
        /// background, and resets AllChildren so the order is rebuilt; a folder without children is
        /// left as is.
        /// </summary>
        public void DropSorting()
        {
            try
            {
                if (Children.Count == 0)
                {
                    return;
                }

                foreach (DeviceFolder f in Children)
                {
                    f.SortOrder = null;
                }
                AllChildren.Reset();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Numbers children by the newest measure anywhere in each child's subtree, newest first,
        /// starting at 0. Example: A newest at 12:00, B at 09:00, C with no measures gives A 0 and
        /// B 1, and C keeps its previous order. AllChildren is reset only when at least one child
        /// was numbered; errors are swallowed.
        /// </summary>
        public void SortInternals()
        {
            try
            {
                int index = 0;
                foreach (var pair in Children.Select(f => new { F = f, M = ConnectionExtension.GetMeasures(f).OrderByDescending(
                    (Func<MeasureInfo, DateTime>)((MeasureInfo m) => m.Time)).FirstOrDefault() }).Where(p => p.M != null)
                    .OrderByDescending(p => p.M.Time))
                {
                    pair.F.SortOrder = index;
                    ++index;
                }
                if (index > 0)
                {
                    AllChildren.Reset();
                }
            }
            catch
            {
            }
        }

        public double Progress
        {
            get
            {
                return _progress;
            }
            // ProgressVisible is derived from this value, so it is raised as well.
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
                OnPropertyChanged("ProgressVisible");
            }
        }
        /// <summary>
        /// Visible only strictly between 0 and 1, so both the idle 0 and a finished 1 hide the bar.
        /// </summary>
        public Visibility ProgressVisible
        {
            get
            {
                if (Progress > 0
                    && Progress < 1)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public ConnectionSettings SelectedConnection
        {
            get
            {
                return _selectedConnection;
            }
            // ConnectionName is computed from this value and is refreshed too; connection.xml is
            // written only by SaveConnectionSettings.
            set
            {
                _selectedConnection = value;
                OnPropertyChanged("SelectedConnection");
                ResetConnectionName();
            }
        }

        /// <summary>
        /// Recursive step of GetRoutes: each subfolder becomes a RoutePoint tagged with its folder
        /// and is marked ROUTE POINT on disk; first-level points go into route.Points, deeper ones
        /// into their parent point's Subs.
        /// </summary>
        public static void ExtendPointCreate(Route route, RoutePoint parent, DeviceFolder folder)
        {
            string attr;
            foreach (var sub in folder.Children)
            {
                attr = SetRouteAttributes(sub, "ROUTE POINT");

                RoutePoint p = new RoutePoint(route, parent) { Name = attr, Tag = sub };
                if (parent == null)
                {
                    route.Points.Add(p);
                }
                else
                {
                    parent.Subs.Add(p);
                }

                ExtendPointCreate(route, p, sub);
            }
        }
        /// <summary>
        /// Counterpart used by ToRoute that writes nothing: subfolders without an ID are skipped
        /// together with their whole subtree, and parameters come from the folder's own or
        /// inherited ROUTE POINT PARAMS.
        /// </summary>
        private static void ExtendPoint(Route route, RoutePoint parent, DeviceFolder folder)
        {
            string attr;
            foreach (var sub in folder.Children)
            {
                attr = sub.GetAttribute("ID");
                if (!string.IsNullOrEmpty(attr))
                {
                    RoutePoint p = new RoutePoint(route, parent) { Name = attr, Tag = sub };

                    string routePointParamSt = sub.GetAttributeUp("ROUTE POINT PARAMS");
                    if (!string.IsNullOrEmpty(routePointParamSt))
                    {
                        p.Parameters = routePointParamSt.StringDeserializeAs<RoutePointParamList>();
                    }
                    if (parent == null)
                    {
                        route.Points.Add(p);
                    }
                    else
                    {
                        parent.Subs.Add(p);
                    }

                    ExtendPoint(route, p, sub);
                }
            }
        }

        /// <summary>
        /// Returns a route only when this folder has both a ROUTE marker and an ID; otherwise null.
        /// </summary>
        public Route ToRoute()
        {
            if (!string.IsNullOrEmpty(GetAttribute("ROUTE")))
            {
                if (string.IsNullOrEmpty(GetAttribute("ID")))
                {
                    return null;
                }

                Route route = new Route { Name = GetAttribute("ID") };
                ExtendPoint(route, null, this);
                return route;
            }

            return null;
        }

        /// <summary>
        /// The write happens on a background task, so the file may not be updated yet when this
        /// returns.
        /// </summary>
        public void SaveConnectionSettings()
        {
            Task.Factory.StartNew(SaveConnectionAsync);
        }

        /// <summary>
        /// A null connection deletes connection.xml, so on the next load the folder falls back to
        /// an ancestor's or the device's connection; errors are swallowed.
        /// </summary>
        private void SaveConnectionAsync()
        {
            try
            {
                string path = Path.Combine(GetFullPath(), CONNECTIONFILENAME);
                if (SelectedConnection == null)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                } else
                {
                    SelectedConnection.FileSerializeAs(path);
                }
            }
            catch
            {
            }
        }

        public void ResetConnectionName()
        {
            OnPropertyChanged("ConnectionName");
        }

        [XmlIgnore]
        public string ConnectionName
        {
            get
            {
                if (SelectedConnection == null)
                {
                    return null;
                }
                return SelectedConnection.ToString();
            }
        }

        /// <summary>
        /// oldPath must be the directory path from before Name was changed; the new name is
        /// sanitized first, and the directory is moved only when the resulting path differs.
        /// </summary>
        public void Rename(string oldPath)
        {
            Name = MakeValidFileName(Name);

            string path = GetFullPath();
            if (!Equals(path, oldPath))
            {
                Directory.Move(oldPath, path);
            }
        }

        /// <summary>
        /// Expands the device and every folder from this one up to the root so this folder can be
        /// shown.
        /// </summary>
        public void ExpandUp()
        {
            if (!ParentDevice.IsExpanded)
            {
                ParentDevice.IsExpanded = true;
            }
            if (!_isExpanded)
            {
                IsExpanded = true;
            }
            if (ParentFolder != null)
            {
                ParentFolder.ExpandUp();
            }
        }

        /// <summary>
        /// Builds the subtree synchronously and depth-first from the directories on disk, restoring
        /// each folder's expanded state. Measures and side files are loaded per folder on
        /// background tasks, so Measures, attributes, connection and description fill in later.
        /// ignoreAttributes applies to this folder only; children always load their attributes.
        /// </summary>
        public void CreateChildren(bool ignoreAttributes = false)
        {
            string path = GetFullPath();
            IsExpanded = TreeExpandFactory.IsExpanded(path);

            foreach (string dir in Directory.EnumerateDirectories(path))
            {
                DirectoryInfo info = new DirectoryInfo(dir);

                DeviceFolder folder = new DeviceFolder(ParentDevice, this) { Name = info.Name };
                folder.CreateChildren();
                Children.Add(folder);
            }

            Task.Factory.StartNew(CreateMeasuresAsync, path);
            Task.Factory.StartNew(LoadSettingsFiles, ignoreAttributes);
        }

        private readonly ObservableCollection<DeviceFolder> _children = new ObservableCollection<DeviceFolder>();
        private readonly MeasureCollection _measures = new MeasureCollection();

        /// <summary>
        /// Registers each *.ms and *.msrt file directly in the folder as a measure whose time is
        /// the file name parsed as ticks; the third constructor argument is true for .msrt. Names
        /// that do not parse are skipped. The collection is paused during the bulk add and unpaused
        /// in finally.
        /// </summary>
        private void CreateMeasuresAsync(object state)
        {
            try
            {
                _measures.IsPaused = true;
                string path = state as string;

                if (!string.IsNullOrEmpty(path))
                {
                    foreach (string file in Directory.EnumerateFiles(path, string.Format("*.{0}", "ms"), SearchOption.TopDirectoryOnly).
                        Concat(Directory.EnumerateFiles(path, string.Format("*.{0}", "msrt"), SearchOption.TopDirectoryOnly)))
                    {
                        try
                        {
                            bool rec = Path.GetExtension(file).Trim('.').ToLowerInvariant() == "msrt".ToLowerInvariant();
                            // Example: "638000000000000000.ms" gives the DateTime with that tick
                            // count and a false flag.
                            Measures.Add(new MeasureInfo(this, new DateTime(Convert.ToInt64(Path.GetFileNameWithoutExtension(file))), rec));
                        }
                        catch
                        {
                        }
                    }

                    // AllChildren is reset on the dispatcher only when at least one measure was
                    // found.
                    if (Measures.Count > 0)
                    {
                        ParentDevice.Dispatcher.BeginInvoke((Action)delegate
                        {
                            AllChildren.Reset();
                        });
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _measures.IsPaused = false;
            }
        }

        /// <summary>
        /// Runs on a background task after the directory walk; state carries the ignoreAttributes
        /// flag from CreateChildren.
        /// </summary>
        private void LoadSettingsFiles(object state)
        {
            LoadConnection();
            if (!(bool)state)
            {
                LoadAttributes();
            }
            LoadDescription();
        }

        /// <summary>
        /// Loads attributes.xml under _ioLock, marks matching measures from BASERFM, sets the
        /// collection's Owner, then raises notifications on the dispatcher, with Highlight raised
        /// on every ancestor too. A missing file leaves the current attributes in place and errors
        /// are swallowed.
        /// </summary>
        public void LoadAttributes()
        {
            try
            {
                string attrPath = Path.Combine(GetFullPath(), DIR_ATTR);
                if (File.Exists(attrPath))
                {
                    lock (_ioLock)
                    {
                        _attributes = attrPath.FileDeserializeAs<FolderAttributeCollection>();
                        if (_attributes == null)
                        {
                            return;
                        }

                        CheckMeasureAttributes();

                        _attributes.Owner = this;

                        ParentDevice.Dispatcher.BeginInvoke(() =>
                        {
                            OnPropertyChangedUp("Highlight");
                            OnPropertyChanged("Attributes");
                            OnPropertyChanged("FolderTag");
                            UpdateInfoImage();
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// BaseRfmData.ConvertToTime turns the BASERFM value into times; measures whose time
        /// matches one of them exactly and that still have no attribute are marked BaseRfm, and
        /// existing marks are kept.
        /// </summary>
        private void CheckMeasureAttributes()
        {
            try
            {
                string rfmFilter = _attributes.Get("BASERFM");
                if (string.IsNullOrEmpty(rfmFilter))
                {
                    return;
                }

                foreach (MeasureInfo rfmInfo in ConnectionExtension.GetMeasures(this).Join(BaseRfmData.ConvertToTime(rfmFilter), (MeasureInfo a) => a.Time, (DateTime b) => b, (MeasureInfo a, DateTime b) => new
                {
                    a,
                    b
                }).Where(a => a.a.Attribute == MeasureAttribute.None).Select(a => a.a))
                {
                    rfmInfo.Attribute = MeasureAttribute.BaseRfm;
                }
            }
            catch
            {
            }
        }

        public const string DIR_ATTR = "attributes.xml";
        public const string CONNECTIONFILENAME = "connection.xml";
        public const string DESCRIPTIONFILENAME = "description.txt";

        /// <summary>
        /// Fills the field directly, so no Description change is raised and no save is started.
        /// </summary>
        private void LoadDescription()
        {
            try
            {
                string decrPath = Path.Combine(GetFullPath(), DESCRIPTIONFILENAME);
                if (File.Exists(decrPath))
                {
                    _description = File.ReadAllText(decrPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The deserialized settings are applied through SelectedConnection on the dispatcher
        /// thread, which raises its notifications there.
        /// </summary>
        private void LoadConnection()
        {
            try
            {
                string connectionPath = Path.Combine(GetFullPath(), CONNECTIONFILENAME);
                if (File.Exists(connectionPath))
                {
                    ConnectionSettings connection = connectionPath.FileDeserializeAs<ConnectionSettings>();
                    
                    ParentDevice.Dispatcher.BeginInvoke(new Action<ConnectionSettings>(delegate (ConnectionSettings c) {
                        SelectedConnection = connection;
                    }), connection);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This folder's own attribute only; unlike GetAttributeUp it does not consult ancestors.
        /// </summary>
        public string GetAttribute(string key)
        {
            if (Attributes == null)
            {
                return null;
            }

            return Attributes.Get(key);
        }

        /// <summary>
        /// Null when the key is missing or its value fails to deserialize.
        /// </summary>
        public T GetXmlAttributeAs<T>(string key) where T : class
        {
            try
            {
                string result = GetAttribute(key);
                if (string.IsNullOrEmpty(result))
                {
                    return default(T);
                }
                return result.StringDeserializeAs<T>();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Creates the collection on first use and assigns it through Attributes, which raises only
        /// Attributes; with an existing collection the info icon is refreshed as well. Nothing
        /// reaches disk until SaveAttributes.
        /// </summary>
        public void AddAttribute(string key, string value)
        {
            if (Attributes == null)
            {
                FolderAttributeCollection newCol = new FolderAttributeCollection { Owner = this };
                newCol.Set(key, value);
                Attributes = newCol;
            }
            else
            {
                Attributes.Set(key, value);
                OnPropertyChanged("Attributes");
                UpdateInfoImage();
            }
        }

        public void AddXmlAttribute<T>(string key, T value) where T : class
        {
            AddAttribute(key, value.StringSerializeAs());
        }

        /// <summary>
        /// Raises nothing and does not save; callers such as SetRouteAttributes and FolderId save
        /// afterwards.
        /// </summary>
        public void RemoveAttrebute(string key)
        {
            if (Attributes == null)
            {
                return;
            }

            Attributes.Remove(key);
        }

        /// <summary>
        /// Deletes attributes.xml when no attributes remain, otherwise writes them, and raises the
        /// notifications on the calling thread.
        /// </summary>
        public void SaveAttributes()
        {
            lock (_ioLock)
            {
                string path = Path.Combine(GetFullPath(), DIR_ATTR);

                if ((_attributes == null || _attributes.Items.Count == 0) && File.Exists(path))
                {
                    File.Delete(path);
                }
                else
                {
                    _attributes.FileSerializeAs(path);
                }

                OnPropertyChanged("Attributes");
                UpdateInfoImage();
            }
        }

        /// <summary>
        /// Runs synchronously like SaveAttributes; it differs only in posting the notifications to
        /// the dispatcher and swallowing their errors.
        /// </summary>
        public void SaveAttributesAsync()
        {
            lock (_ioLock)
            {
                string path = Path.Combine(GetFullPath(), DIR_ATTR);

                if ((_attributes == null || _attributes.Items.Count == 0) && File.Exists(path))
                {
                    File.Delete(path);
                }
                else
                {
                    _attributes.FileSerializeAs(path);
                }

                ParentDevice.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        OnPropertyChanged("Attributes");
                        UpdateInfoImage();
                    }
                    catch
                    {
                    }
                }));
            }
        }

        /// <summary>
        /// Loads attributes from disk first when they are not loaded, then checks this folder and
        /// each descendant depth-first; child folders load their attributes the same way during the
        /// search.
        /// </summary>
        public bool HasAttributeDown(string key)
        {
            if (_attributes == null)
            {
                LoadAttributes();
            }

            if (Attributes != null && Attributes.ContainsKey(key))
            {
                return true;
            }

            foreach (DeviceFolder folder in _children)
            {
                if (folder.HasAttributeDown(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest folder from this one upward whose own attributes give key a
        /// non-empty value; keys match with exact case, and null means no folder up to the root has
        /// it.
        /// </summary>
        public DeviceFolder GetAttributeUpFolder(string key)
        {
            if (_attributes == null)
            {
                if (ParentFolder != null)
                {
                    return ParentFolder.GetAttributeUpFolder(key);
                }
                return null;
            }

            string value = _attributes.Items.Where((FolderAttribute i) => i.Key == key).Select((FolderAttribute i) => i.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(value))
            {
                if (ParentFolder != null)
                {
                    return ParentFolder.GetAttributeUpFolder(key);
                }
                return null;
            }

            return this;
        }

        /// <summary>
        /// Same upward walk, but the value must also equal val exactly.
        /// </summary>
        public DeviceFolder GetAttributeUpFolder(string key, string val)
        {
            if (_attributes == null)
            {
                if (ParentFolder != null)
                {
                    return ParentFolder.GetAttributeUpFolder(key, val);
                }
                return null;
            }

            string value = _attributes.Items.Where((FolderAttribute i) => i.Key == key).Select((FolderAttribute i) => i.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(value) || value != val)
            {
                if (ParentFolder != null)
                {
                    return ParentFolder.GetAttributeUpFolder(key, val);
                }
                return null;
            }

            return this;
        }

        /// <summary>
        /// Reading an unset highlight starts a background lookup and returns null for now; the
        /// lookup raises Highlight on the dispatcher when it finds a color.
        /// </summary>
        public Color? Highlight
        {
            get
            {
                if (_highlight == null)
                {
                    Task.Factory.StartNew(GetHighlight);
                }

                return _highlight;
            }
            set
            {
                // Setting null while already null is ignored so no change is raised.
                if (_highlight == null
                    && value == null)
                {
                    return;
                }

                _highlight = value;
                OnPropertyChanged("Highlight");
            }
        }

        /// <summary>
        /// Takes the HL collection from the first folder at or below this one that has it and uses
        /// its first item, ordering items without a Time ahead of timed ones. Whatever happens,
        /// finally stores Black when no color was found, so the getter does not start a new lookup
        /// every time it is read.
        /// </summary>
        private void GetHighlight()
        {
            try
            {
                if (_highlight.HasValue)
                {
                    return;
                }

                HighlightCollection arr = this.GetAttributeDownAs<HighlightCollection>("HL");
                if (arr == null)
                {
                    return;
                }

                Highlight highlight = arr.Items.OrderBy(i => i.Time.HasValue).FirstOrDefault();
                if (highlight == null)
                {
                    return;
                }

                _highlight = highlight.ToColor();
                
                ParentDevice.Dispatcher.BeginInvoke(new Action(
                    delegate
                    {
                        OnPropertyChanged("Highlight");
                    }), DispatcherPriority.Background);
            }
            catch
            {
            }
            finally
            {
                if (!_highlight.HasValue)
                {
                    _highlight = Colors.Black;
                }
            }
        }

        /// <summary>
        /// Null when no folder in the subtree has a non-empty value; deserialization errors are not
        /// caught here.
        /// </summary>
        public T GetAttributeDownAs<T>(string key) where T : class
        {
            string st = GetAttributeDown(key);
            if (string.IsNullOrEmpty(st))
            {
                return null;
            }

            return st.StringDeserializeAs<T>();
        }

        /// <summary>
        /// This folder's non-empty value first, otherwise the first non-empty value found
        /// depth-first among children in Children order.
        /// </summary>
        public string GetAttributeDown(string key)
        {
            if (_attributes == null)
            {
                string val = null;
                foreach (DeviceFolder sub in Children)
                {
                    val = sub.GetAttributeDown(key);
                    if (!string.IsNullOrEmpty(val))
                    {
                        return val;
                    }
                }
                return null;
            }

            string value = _attributes.Items.Where((FolderAttribute i) => i.Key == key).Select((FolderAttribute i) => i.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(value))
            {
                foreach (DeviceFolder sub in Children)
                {
                    value = sub.GetAttributeDown(key);
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }

                return null;
            }

            return value;
        }

        /// <summary>
        /// This folder's non-empty value first, otherwise the nearest ancestor's; null at the root.
        /// </summary>
        public string GetAttributeUp(string key)
        {
            if (_attributes == null)
            {
                if (ParentFolder != null)
                {
                    return ParentFolder.GetAttributeUp(key);
                }
                return null;
            }

            string value = _attributes.Items.Where((FolderAttribute i) => i.Key == key).Select((FolderAttribute i) => i.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(value))
            {
                if (ParentFolder != null)
                {
                    return ParentFolder.GetAttributeUp(key);
                }
                return null;
            }

            return value;
        }

        public FolderAttributeCollection Attributes
        {
            get
            {
                return _attributes;
            }
            set
            {
                _attributes = value;
                OnPropertyChanged("Attributes");
            }
        }

        public float Opacity
        {
            get
            {
                return _opacity;
            }
            set
            {
                _opacity = value;
                OnPropertyChanged("Opacity");
            }
        }

        /// <summary>
        /// Creates the directory when it is missing; for a top-level folder the device's children
        /// are re-sorted on the dispatcher afterwards.
        /// </summary>
        public void CreateSelf()
        {
            lock (_ioLock)
            {
                string path = GetFullPath();
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                if (ParentFolder == null)
                {
                    ParentDevice.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        ParentDevice.Children.SortCollection();
                    }));
                }
            }
        }

        /// <summary>
        /// Drops cached data for the whole subtree, deletes the directory recursively with retries,
        /// then unlinks this folder from its parent folder or from the device.
        /// </summary>
        public void Delete()
        {
            lock (_ioLock)
            {
                ClearFileCache();

                string path = GetFullPath();
                int attempts = 0;
                while (true)
                {
                    try
                    {
                        Directory.Delete(path, true);
                        break;
                    } catch
                    {
                        // Up to 10 retries 200 ms apart, and the eleventh failure is rethrown.
                        // Example: a directory held open for about one second is deleted on
                        // roughly the sixth attempt.
                        attempts++;
                        if (attempts > 10)
                        {
                            throw;
                        }

                        Thread.Sleep(200);
                    }
                }

                if (ParentFolder == null)
                {
                    ParentDevice.Children.Remove(this);
                }
                else
                {
                    ParentFolder.Children.Remove(this);
                }
            }
        }

        /// <summary>
        /// Deletes *.ms, *.msrt and *.msot files in this directory only; subfolders keep their
        /// files, but the file cache is cleared for the whole subtree.
        /// </summary>
        public void Clear()
        {
            lock (_ioLock)
            {
                ClearFileCache();
                string path = GetFullPath();

                foreach (string file in Directory.EnumerateFiles(path, string.Format("*.{0}", "ms"), SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateFiles(path, string.Format("*.{0}", "msrt"), SearchOption.TopDirectoryOnly))
                    .Concat(Directory.EnumerateFiles(path, string.Format("*.{0}", "msot"), SearchOption.TopDirectoryOnly)))
                {
                    File.Delete(file);
                }

                _measures.Clear();
            }
        }

        /// <summary>
        /// Bounds are exclusive, so a measure exactly at from or to is kept. Each deletion runs on
        /// the thread pool, and the entry is removed from Measures after the await, on the caller's
        /// synchronization context when there is one.
        /// </summary>
        public async Task Clear(DateTime from, DateTime to)
        {
            ClearFileCache();
            string path = GetFullPath();

            MeasureInfo[] arr = _measures.ToArray();
            foreach (MeasureInfo info in arr)
            {
                if (info.Time > from
                    && info.Time < to)
                {
                    await Task.Run(new Action(() => ClearMeasureInfo(info)));
                    _measures.Remove(info);
                }
            }
        }

        /// <summary>
        /// For recording or test measures the linked online test file is deleted as well as the
        /// measure file.
        /// </summary>
        private void ClearMeasureInfo(MeasureInfo info)
        {
            string onlineFile;
            if (info.IsRecOrTest() && info.HasOnlineTestInfo(out onlineFile))
            {
                File.Delete(onlineFile);
            }

            string fileName = info.FileName;
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Cached data of every measure in the subtree is removed before files are deleted.
        /// </summary>
        private void ClearFileCache()
        {
            FileCacheManager.Factory.Delete(GetAllFolders().SelectMany((DeviceFolder f) => f.Measures).ToArray());
        }

        /// <summary>
        /// Newest measure in the subtree that is neither Settings nor recording/test; header
        /// parameters are loaded when missing or when the type is still None, because the checks
        /// depend on them.
        /// </summary>
        public MeasureInfo GetMeasureForTrend()
        {
            foreach (MeasureInfo m in GetAllFolders().SelectMany(f => f.Measures).OrderByDescending(m => m.Time))
            {
                if (m.Type == MeasureType.None
                    || m.HeaderParameters == null)
                {
                    m.HeaderParameters = m.LoadHeaderParameters();
                }
                if (m.Type != MeasureType.Settings
                    && !m.IsRecOrTest())
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order: this folder first, then each child's subtree in Children order.
        /// </summary>
        public IEnumerable<DeviceFolder> GetAllFolders()
        {
            yield return this;
            foreach (var folder in Children.SelectMany(i => i.GetAllFolders()))
            {
                yield return folder;
            }
        }

        /// <summary>
        /// Time of the newest ordinary measure in the subtree, skipping recording/test and Settings
        /// measures and any whose header fails to load; with none it returns a fixed early time.
        /// Device reads use this as their starting point.
        /// </summary>
        public DateTime GetMaxSaveTime()
        {
            foreach (MeasureInfo m in GetAllFolders().SelectMany(f => f.Measures).OrderByDescending(i => i.Time))
            {
                try
                {
                    if (m.HeaderParameters == null)
                    {
                        m.HeaderParameters = m.LoadHeaderParameters();
                    }
                    if (m.IsRecOrTest() || m.Type == MeasureType.Settings)
                    {
                        continue;
                    }
                    return m.Time;
                }
                catch
                {
                }
            }

            return new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// Asks the device over one Modbus connection for up to 32 directory names by index and
        /// builds a detached top-level folder for each; nothing is added to the device tree or to
        /// disk. abort is checked before each index. A SlaveException skips that index, and other
        /// errors are swallowed unless throwException is set.
        /// </summary>
        public List<DeviceFolder> GetDirListFromDevice(PortableDevice new_device, bool download_flag, bool isSenderFolder, ref bool abort, ConnectionSettings connection, bool measuresNeeded = true, bool throwException = false, bool makeValidName = true)
        {
            var folders = new List<DeviceFolder>();
            using (ModbusMaster master = connection.CreateModbusMaster())
            {
                for (ushort index = 0; index < 32; index += 1)
                {
                    try
                    {
                        if (abort)
                        {
                            return folders;
                        }

                        // The reply's first 8 bytes are skipped and the rest is decoded with code
                        // page 1251 as the directory name; an empty name means no directory at
                        // that index.
                        UserBinFunctionData data = master.UserBinFunctionCode(connection.ModbusAddress, 28768, index, 0, new byte[0]);
                        string dir = ENC1251.GetString(data.ToArray(), 8, data.Count - 8);
                        if (string.IsNullOrEmpty(dir))
                        {
                            continue;
                        }

                        string ValidName = makeValidName ? MakeValidFileName(dir) : dir;

                        DeviceFolder folder = new DeviceFolder(new_device, null) { Name = ValidName };
                        if (measuresNeeded)
                        {
                            // The starting time passed on is the newest saved time of the local
                            // folder with the same name, searched among the device's top folders
                            // too unless isSenderFolder.
                            foreach (var info in GetRangeListFromDir(master, folder, dir, index, GetMaxSaveTime(ValidName, isSenderFolder), download_flag, connection.ModbusAddress, ref abort))
                            {
                                folder.Measures.Add(info);
                            }
                        }

                        folders.Add(folder);
                    }
                    catch (SlaveException)
                    {
                        continue;
                    }
                    catch(Exception ex)
                    {
                        if (throwException)
                        {
                            throw ex;
                        }
                    }
                }
            }

            return folders;
        }
        /// <summary>
        /// Code page 1251 is used both to encode commands and to decode device text.
        /// </summary>
        static readonly Encoding ENC1251 = Encoding.GetEncoding(1251);
        /// <summary>
        /// Sends a DIRMONDATE text command with the directory and starting time, parses two numbers
        /// from the reply and, when download_flag is set, requests each record index from the first
        /// number up to and including the second. Errors go to OutDebugMessage and whatever was
        /// collected is returned.
        /// </summary>
        private static List<MeasureInfo> GetRangeListFromDir(ModbusMaster master, DeviceFolder folder, string dir, ushort index, DateTime time, bool download_flag, byte addr, ref bool abort)
        {
            List<MeasureInfo> ret = new List<MeasureInfo>();
            try
            {
                // The time is written as yyyyMMdd HHmmss, so for example 14:05:09 appears as
                // 140509 after the eight date digits.
                string cmd = String.Format("DIRMONDATE \"{0}\" {1:yyyyMMdd HHmmss};", dir, time);
                byte[] cmdBts = ENC1251.GetBytes(cmd);
                UserStrFunctionData dataSt = master.UserStrFunctionCode(addr, cmdBts);

                Match match = Regex.Match(ENC1251.GetString(dataSt.ToArray()), REGEX);
                if (match.Success && match.Groups.Count > 2)
                {
                    ushort start = ushort.Parse(match.Groups[1].Value);
                    ushort length = ushort.Parse(match.Groups[2].Value);
                    // Example: a reply "3 5;" gives start 3 and length 5, so indices 3, 4 and 5
                    // are requested; a 0 in either number requests nothing.
                    if (download_flag && start > 0 && length > 0)
                    {
                        for (ushort inx = start; inx <= length; inx++)
                        {
                            if (abort)
                            {
                                return ret;
                            }

                            UserBinFunctionData data = master.UserBinFunctionCode(addr, 28912, index, inx, new byte[2]);

                            // Shorter replies are skipped. Bytes 14 to 19 hold day, month, year
                            // counted from 2000, hour, minute and second of the record.
                            if (data.Count >= 20)
                            {
                                DateTime localTime = new DateTime(data[16] + 2000, data[15], data[14], data[17], data[18], data[19]);

                                ret.Add(new MeasureInfo(folder, localTime, false));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex);
            }

            return ret;
        }

        /// <summary>
        /// Captures the two numbers of the range reply, which must end with a semicolon.
        /// </summary>
        private const string REGEX = @"(\d+) (\d+);";

        /// <summary>
        /// Uses this folder's effective connection when none is passed and reads signal headers
        /// since readFrom, or since GetMaxSaveTime when it is null, into one detached folder; any
        /// error yields an empty list.
        /// </summary>
        public List<DeviceFolder> GetMeasuresListFromDevice(PortableDevice new_device, DateTime? readFrom, ref bool abort, ConnectionSettings connection, DateTime? to)
        {
            var folders = new List<DeviceFolder>();
            if (connection == null)
            {
                connection = ValdConnection;
            }
            using (ModbusMaster master = connection.CreateModbusMaster())
            {
                try
                {
                    DeviceFolder folder = new DeviceFolder(new_device, null) { Name = Properties.Resources.DefaultAllDataFolder };
                    foreach (var h73 in F73Reader.ReadSignalHeaders(connection.ModbusAddress, readFrom ?? GetMaxSaveTime(), master, ref abort, to))
                    {
                        folder.Measures.Add(new MeasureInfo(folder, h73, false));
                    }
                    folders.Add(folder);

                    return folders;
                }
                catch
                {
                }
            }

            return folders;
        }

        /// <summary>
        /// Looks for a folder called name here, then among the children, then among the device's
        /// top folders unless isSenderFolder, comparing names with exact case; when none is found
        /// the fixed early time is returned.
        /// </summary>
        public DateTime GetMaxSaveTime(string name, bool isSenderFolder)
        {
            DeviceFolder folder = null;
            if (Name == name)
            {
                folder = this;
            }

            if (folder == null)
            {
                folder = Children.FirstOrDefault(c => c.Name == name);
            }

            if (folder == null
                && !isSenderFolder)
            {
                folder = ParentDevice.Children.FirstOrDefault(c => c.Name == name);
            }

            if (folder != null)
            {
                return folder.GetMaxSaveTime();
            }

            return new DateTime(2000, 1, 1);
        }

        private static void OutDebugMessage(Exception e)
        {
        }

        /// <summary>
        /// Configuration read with Command73 = 1 on the effective connection; its result comes
        /// through the Result event to _f73Reader_Result, which stores the config when it changed.
        /// </summary>
        public void ReadConfig()
        {
            ConnectionSettings settings = ValdConnection;
            using (ModbusMaster master = settings.CreateModbusMaster())
            {
                ReadSignalCase signalCase = ReadSignalCase.AllLost;
                F73Reader.Execute(settings.ModbusAddress, new F73ExecutionCondition()
                {
                    ReadSignalCase = signalCase,
                    Command73 = 1
                }, master);
            }
        }

        private bool _isAborted;
        /// <summary>
        /// Also copies the value onto F73Reader.IsAborted.
        /// </summary>
        public bool IsAborted
        {
            get
            {
                return _isAborted;
            }
            set
            {
                _isAborted = value;
                F73Reader.IsAborted = _isAborted;
            }
        }

        /// <summary>
        /// Sends a PAUSE command through the reader's current master when there is one, and errors
        /// are swallowed; ResumeCurrentF73Reader sends PAUSE 0 the same way.
        /// </summary>
        private void PauseCurrentF73Reader()
        {
            try
            {
                if (F73Reader?.CurrentMaster != null)
                {
                    SettingsManager.F71(this, F73Reader?.CurrentMaster, "PAUSE 30;");
                }
            }
            catch
            {
            }
        }
        private void ResumeCurrentF73Reader()
        {
            try
            {
                if (F73Reader?.CurrentMaster != null)
                {
                    SettingsManager.F71(this, F73Reader?.CurrentMaster, "PAUSE 0;");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Without a custom reader it runs a Command73 = 4 read starting at from, with infinite
        /// retries and reconnects, between pause and resume. With a custom reader that reader does
        /// the work and also receives to. The result time is returned only for a new result.
        /// Finally always clears the abort flag and resets Progress to 0.
        /// </summary>
        public DateTime? ReadRange(DateTime from, DateTime to, double? progressValue = null)
        {
            try
            {
                // Set before taking the lock so a read already in progress stops and releases it;
                // the flag is cleared again once the lock is held.
                F73Reader.IsAborted = true;
                lock (F73Reader)
                {
                    IsAborted = false;
                    if (progressValue.HasValue)
                    {
                        Progress = progressValue.Value;
                    }
                    else
                    {
                        Progress = MINPROGRESS;
                    }
                    var connection = ValdConnection;

                    var customReader = CustomReaderManager.GetCustomReader(this);
                    if (customReader == null)
                    {
                        using (ModbusMaster master = connection.CreateModbusMaster())
                        {
                            ReadSignalCase signalCase = ReadSignalCase.AllLost;
                            F73Reader.InfiniteRetries = true;
                            F73Reader.ReconnectHandler = connection.CreateModbusMaster;

                            try
                            {
                                PauseCurrentF73Reader();
                                var state = F73Reader.Execute(connection.ModbusAddress, new F73ExecutionCondition()
                                {
                                    ReadSignalCase = signalCase,
                                    Command73 = 4,
                                    From = from
                                }, master);

                                if (state.GotResult && state.IsResultNew)
                                {
                                    return state.Time;
                                }
                            }
                            finally
                            {
                                ResumeCurrentF73Reader();
                            }
                        }
                    } else
                    {
                        customReader.ReadRenge(ParentDevice.Dispatcher, this, from, to);
                    }
                }
            } finally
            {
                IsAborted = false;
                Progress = 0;
            }

            return null;
        }

        /// <summary>
        /// Cleared by both ReadOne overloads so progress events from single reads are ignored.
        /// </summary>
        private bool _canHandleProgress = true;

        /// <summary>
        /// Reads the last measure starting one second before from, on a connection created from the
        /// effective settings. Progress handling is off for the duration and always restored in
        /// finally.
        /// </summary>
        public void ReadOne(DateTime from, bool allowInfiniteRetries)
        {
            _canHandleProgress = false;
            try
            {
                F73Reader.IsAborted = true;
                lock (F73Reader)
                {
                    F73Reader.IsAborted = false;
                    if (allowInfiniteRetries)
                    {
                        F73Reader.InfiniteRetries = true;
                        F73Reader.ReconnectHandler = ValdConnection.CreateModbusMaster;
                    }
                    using (ModbusMaster master = ValdConnection.CreateModbusMaster())
                    {
                        ReadSignalCase signalCase = ReadSignalCase.LastMeasure;
                        F73Reader.Execute(ValdConnection.ModbusAddress, new F73ExecutionCondition()
                        {
                            ReadSignalCase = signalCase,
                            Command73 = 4,
                            From = from.Subtract(TimeSpan.FromSeconds(1d))
                        }, master);
                    }
                }
            }
            finally
            {
                _canHandleProgress = true;
            }
        }

        /// <summary>
        /// Works like the other ReadOne but on a master supplied and disposed by the caller; with
        /// retries allowed, reconnects use reconnectHandler and keep the master alive.
        /// </summary>
        public void ReadOne(ModbusMaster master, DateTime from, bool allowInfiniteRetries, Func<ModbusMaster> reconnectHandler = null)
        {
            _canHandleProgress = false;
            try
            {
                F73Reader.IsAborted = true;
                lock (F73Reader)
                {
                    F73Reader.IsAborted = false;
                    if (allowInfiniteRetries)
                    {
                        F73Reader.InfiniteRetries = true;
                        F73Reader.ReconnectHandler = reconnectHandler;
                        F73Reader.KeepMasterAliveOnReconnect = true;
                    }
                    ReadSignalCase signalCase = ReadSignalCase.LastMeasure;
                    F73Reader.Execute(ValdConnection.ModbusAddress, new F73ExecutionCondition()
                    {
                        ReadSignalCase = signalCase,
                        Command73 = 4,
                        From = from.Subtract(TimeSpan.FromSeconds(1d))
                    }, master);
                }
            }
            finally
            {
                _canHandleProgress = true;
            }
        }

        /// <summary>
        /// Block results pause the device and are saved as a measurement. A config result is saved
        /// as a Settings measurement only when this folder has none yet or when the newest one's
        /// config block differs by ConfigEquals. Errors go to OnError.
        /// </summary>
        private void _f73Reader_Result(object sender, JalvaRel.IO.Core.ReaderResultEventArgs e)
        {
            try
            {
                if (IsAborted)
                {
                    return;
                }

                Function73ResultBlocks blocksResult = e.Result as JalvaRel.IO.F73.Function73ResultBlocks;
                if (blocksResult != null)
                {
                    PauseCurrentF73Reader();
                    SaveData(blocksResult, true);
                } else
                {
                    Function73Result configResult = e.Result as JalvaRel.IO.F73.Function73Result;
                    if (configResult?.Config != null
                        && configResult.Config.Length > 0)
                    {
                        MeasureInfo lastConfig = GetLastConfig();
                        bool saveConfig = lastConfig == null;
                        if (lastConfig != null)
                        {
                            DeviceMeasurement lastMeas = DeviceMeasurement.Load(lastConfig);
                            // The stored config is the first block whose Type is at least 65535.
                            var blck = lastMeas.Blocks.FirstOrDefault(b => b.Type >= 65535);
                            if (blck != null)
                            {
                                saveConfig = !ConfigEquals(blck.GetData(), configResult.Config);
                            }
                        }

                        if (saveConfig)
                        {
                            DeviceMeasurement m = new DeviceMeasurement(ParentDevice, this);
                            // Stamped with the device clock minus one millisecond.
                            m.Time = SettingsManager.GetTime(configResult.Master, this) - TimeSpan.FromMilliseconds(1d);

                            m.Blocks.Add(new DeviceMeasurement.Block() { Data = configResult.Config, IsArchived = false, Type = configResult.ConfigCrc });
                            // False tells SaveMeasurementAsync to keep the config in this folder
                            // rather than let a plugin choose another.
                            Task.Factory.StartNew(s => SaveMeasurementAsync(s), new Tuple<DeviceMeasurement, bool>(m, false));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Newest Settings-type measure in this folder, or in the whole subtree when
        /// includesubfolders is set; headers load on demand and measures that fail to load are
        /// skipped.
        /// </summary>
        public MeasureInfo GetLastConfig(bool includesubfolders = false)
        {
            MeasureInfo result = null;
            IEnumerable<MeasureInfo> source;
            if (includesubfolders)
            {
                source = this.GetMeasures();
            }
            else
            {
                source = Measures;
            }
            foreach (MeasureInfo m in source.OrderByDescending(i => i.Time))
            {
                try
                {
                    if (m.HeaderParameters == null)
                    {
                        m.HeaderParameters = m.LoadHeaderParameters();
                    }
                    if (m.Type == MeasureType.Settings)
                    {
                        result = m;
                        break;
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        private static void SetHasPendingMeasures(DeviceFolder folder, bool value)
        {
            if (folder.ParentDevice != null)
            {
                folder.ParentDevice.HasPendingMeasures = value;
            }
        }

        /// <summary>
        /// Copies the reader's blocks into a new measurement stamped with the block time, flags the
        /// device as having pending measures and records LastSeriesTime, then saves on a background
        /// task; buildStructure lets a plugin with additional info choose the target folder.
        /// </summary>
        public void SaveData(Function73ResultBlocks blocks, bool buildStructure = true)
        {
            SetHasPendingMeasures(this, true);
            var time = blocks.Time;
            DeviceMeasurement m = new DeviceMeasurement(ParentDevice, this);
            m.Time = time;
            foreach (var f in blocks.Blocks)
            {
                m.Blocks.Add(new DeviceMeasurement.Block() {Data = f.Data, IsArchived = f.Archived, Type = f.Type});
            }
            ParentDevice.LastSeriesTime = blocks.Time;
            Task.Factory.StartNew(s => SaveMeasurementAsync(s),
                new Tuple<DeviceMeasurement, bool>(m, buildStructure));
        }

        /// <summary>
        /// Lengths must match, and every byte except the last two is compared. Example: {1,2,3,9,9}
        /// and {1,2,3,7,7} count as equal, {1,2,4,9,9} and {1,2,3,9,9} do not. Equal-length arrays
        /// of 2 bytes or fewer always count as equal.
        /// </summary>
        public static bool ConfigEquals(byte[] x, byte[] y)
        {
            if (x.Length != y.Length)
            {
                return false;
            }

            for (int i = 0; i < x.Length - 2; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Takes a Tuple of the measurement and the buildStructure flag and runs under _ioLock.
        /// Empty measurements are dropped when the device is open and SkipEmptyInSeries is on, and
        /// the plugin may post-process blocks. Without an additional-info parser the file goes into
        /// this folder first; with one, the folder is picked and the file written later on the
        /// dispatcher.
        /// </summary>
        public void SaveMeasurementAsync(object state)
        {
            lock (_ioLock)
            {
                try
                {
                    var itemTuple = state as Tuple<DeviceMeasurement, bool>;
                    if (itemTuple == null)
                    {
                        return;
                    }
                    DeviceMeasurement item = itemTuple.Item1;
                    if (item == null)
                    {
                        return;
                    }

                    var plugin = DeviceBrowserManager.GetPlugin(ParentDevice.Type);

                    if (plugin != null 
                        && ParentDevice != null 
                        && ParentDevice.IsOpen
                        && Properties.Settings.Default.SkipEmptyInSeries
                        && plugin.IsEmpty(item))
                    {
                        return;
                    }

                    IDeviceManager pluginManager = plugin as IDeviceManager;
                    if (pluginManager != null
                        && pluginManager.SupportsDeviceManagerFunction(DeviceManagerFunction.PostProcessMeasurementBlocks))
                    {
                        pluginManager.PostProcessMeasurementBlocks(itemTuple.Item1);
                    }
                    
                    // The existence check means a file already stored under the same tick name
                    // ends the save, so a record read twice is not added twice.
                    if (!(plugin is IAdditionalMeasureInfoParser) && !SaveMeasurement(this, item, true))
                    {
                        return;
                    }
                    if (ParentDevice != null
                        && ParentDevice.Dispatcher != null)
                    {
                        // Header parsing is done here, before the dispatcher callback, and sets
                        // the measure type.
                        MeasureInfo info = new MeasureInfo(this, item.Time);

                        // A block of type 32001 marks the measure as BaseRfm.
                        if (item.Blocks.Any(b => b.Type == 32001))
                        {
                            info.Attribute = MeasureAttribute.BaseRfm;
                        }

                        IAdditionalMeasureInfoParser additionalInfoPlugin = null;
                        if (plugin != null)
                        {
                            info.HeaderParameters = plugin.ParseHeader(item, item.Time);
                            info.Type = info.HeaderParameters.MeasureType;
                            additionalInfoPlugin = plugin as IAdditionalMeasureInfoParser;
                        }
                        ParentDevice.Dispatcher.BeginInvoke(
                            new Action<MeasureInfo, DeviceMeasurement, IAdditionalMeasureInfoParser, bool>(
                                (MeasureInfo i, DeviceMeasurement m, IAdditionalMeasureInfoParser parser, bool b) =>
                                {
                                    try
                                    {
                                        bool canSave = true;
                                        DeviceFolder result;
                                        // Without a parser the file is already written, so only
                                        // the entry is added; with one, the file is written now in
                                        // the chosen folder and a name clash skips adding the
                                        // entry.
                                        if (additionalInfoPlugin == null)
                                        {
                                            result = this;
                                        }
                                        else if (b)
                                        {
                                            result = additionalInfoPlugin.GetFolderToSave(this, m);
                                            i.Parent = result;

                                            canSave = SaveMeasurement(result, m, true);
                                        }
                                        else
                                        {
                                            result = this;
                                            canSave = SaveMeasurement(result, m, true);
                                        }

                                        if (canSave)
                                        {
                                            result.Measures.Add(i);
                                            result.AllChildren.Reset();
                                            SetHasPendingMeasures(result, false);
                                            // Repacking and the hint text run afterwards on
                                            // background tasks.
                                            Task.Factory.StartNew(TryRepack, new Tuple<MeasureInfo, DeviceMeasurement>(i, m));
                                        }
                                        if (m != null && i != null && parser != null)
                                        {
                                            Task.Factory.StartNew(SaveAdditionalInfo, new Tuple<DeviceMeasurement, MeasureInfo, IAdditionalMeasureInfoParser>(m, i, parser));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }), info, item, additionalInfoPlugin, itemTuple.Item2);
                    }
                } catch (Exception ex)
                {
                    OnError(ex);
                }
            }
        }

        /// <summary>
        /// Runs under the measure's IoLock; when Repack reports a change the measurement is
        /// rewritten to &lt;ticks&gt;.ms in the measure's current parent folder, unless that
        /// directory is gone.
        /// </summary>
        private void TryRepack(object state)
        {
            try {
                var tuple = state as Tuple<MeasureInfo, DeviceMeasurement>;
                if (tuple != null) {
                    lock (tuple.Item1.IoLock) {
                        if (tuple.Item2.Repack()) {
                            var folderPath = tuple.Item1.Parent.GetFullPath();
                            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) {
                                return;
                            }
                            var path = Path.Combine(folderPath, string.Format("{0}.{1}", tuple.Item1.Time.Ticks, "ms"));
                            tuple.Item2.FileSerializeAs(path);
                        }
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Writes the measurement as &lt;ticks&gt;.ms in folder's directory. Example: a Time of
        /// 638000000000000000 ticks goes to 638000000000000000.ms. It returns false when the
        /// directory is missing, when checkFileExists finds an existing file, or when writing
        /// throws.
        /// </summary>
        public static bool SaveMeasurement(DeviceFolder folder, DeviceMeasurement measurement, bool checkFileExists = true)
        {
            try
            {
                string path = folder.GetFullPath();
                if (string.IsNullOrEmpty(path)
                    || !Directory.Exists(path))
                {
                    return false;
                }

                var filePath = Path.Combine(path, string.Format("{0}.{1}", measurement.Time.Ticks, "ms"));
                if (checkFileExists && File.Exists(filePath))
                {
                    return false;
                }

                measurement.FileSerializeAs(filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the parser for hint lines under the measure's IoLock, joins them with newlines and
        /// sets the measure's Description on the dispatcher at background priority; null or empty
        /// text sets nothing.
        /// </summary>
        private void SaveAdditionalInfo(object state)
        {
            try
            {
                var tuple = state as Tuple<DeviceMeasurement, MeasureInfo, IAdditionalMeasureInfoParser>;
                if (tuple.Item1 == null || tuple.Item2 == null || tuple.Item3 == null)
                {
                    return;
                }

                string text = null;
                lock (tuple.Item2.IoLock)
                {
                    var textLines = tuple.Item3.GetHintLines(tuple.Item1);
                    if (textLines == null)
                    {
                        return;
                    }

                    text = string.Join(Environment.NewLine, textLines);
                    if (string.IsNullOrEmpty(text))
                    {
                        return;
                    }
                }

                ParentDevice.Dispatcher.BeginInvoke(new Action<string, MeasureInfo>(delegate(string t, MeasureInfo i)
                {
                    i.Description = t;
                }), DispatcherPriority.Background, text, tuple.Item2);
            } catch { }
        }


        bool _isExpanded;
        [XmlIgnore]
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                // An unchanged value raises nothing.
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }
        bool _isSelected;

        [XmlIgnore]
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Path where a measurement at time would be stored, or null when this folder's directory
        /// does not exist.
        /// </summary>
        public string GetFileName(DateTime time)
        {
            var path = GetFullPath();
            if (!string.IsNullOrEmpty(path))
            {
                if (Directory.Exists(path))
                {
                    return Path.Combine(path, string.Format("{0}.{1}", time.Ticks, "ms"));
                }
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive: name itself if free, otherwise name_1, name_2 and so on. Example: with
        /// "Line" and "line_1" taken, "Line" gives "Line_2".
        /// </summary>
        public static string GetUniqueFolderName(IEnumerable<DeviceFolder> folders, string name, int count = 1)
        {
            if (!folders.Any(f => f.Name.ToLowerInvariant() == name.ToLowerInvariant()))
            {
                return name;
            }

            string newName = string.Format("{0}_{1}", name, count);
            if (!folders.Any(f => f.Name.ToLowerInvariant() == newName.ToLowerInvariant()))
            {
                return newName;
            }

            return GetUniqueFolderName(folders, name, ++count);
        }

        /// <summary>
        /// Finds or creates the folder whose FolderId equals the route name, under the device when
        /// one is given (parentFolder is then ignored), otherwise under parentFolder. A new folder
        /// gets a unique sanitized name, its directory and the route name as ID. With neither, null
        /// is returned.
        /// </summary>
        public static DeviceFolder CheckRoute(Route route, PortableDevice device, DeviceFolder parentFolder)
        {
            DeviceFolder folder = null;
            string name = MakeValidFileName(route.Name);
            if (device != null)
            {
                folder = device.Children.FirstOrDefault(c => c.FolderId == route.Name);
                if (folder == null)
                {
                    folder = new DeviceFolder(device, null) { Name = GetUniqueFolderName(device.Children, name, 1) };
                    folder.CreateSelf();
                    folder.FolderId = route.Name;
                    
                    device.Children.Add(folder);

                    return folder;
                }

                return folder;
            }

            if (parentFolder != null)
            {
                folder = parentFolder.Children.FirstOrDefault(c => c.FolderId == route.Name);
                if (folder == null)
                {
                    folder = new DeviceFolder(parentFolder.ParentDevice, parentFolder) { Name = GetUniqueFolderName(parentFolder.Children, name, 1) };
                    folder.CreateSelf();
                    folder.FolderId = route.Name;
                    parentFolder.Children.Add(folder);
                    parentFolder.AllChildren.Reset();

                    return folder;
                }

                return folder;
            }

            return null;
        }

        /// <summary>
        /// Finds or creates the folder for p under parent by FolderId, stores the point's
        /// parameters (when present) and index as attributes, saves them on a background task and
        /// recurses into sub-points; leaf points are appended to list with their folder.
        /// </summary>
        public static DeviceFolder AddPointFolder(List<Tuple<RoutePoint, DeviceFolder>> list, DeviceFolder parent, RoutePoint p)
        {
            string name = MakeValidFileName(p.Name);
            var folder = parent.Children.FirstOrDefault(c => c.FolderId == p.Name);
            if (folder == null)
            {
                folder = new DeviceFolder(parent.ParentDevice, parent) { Name = name };
                parent.Children.Add(folder);
                folder.CreateSelf();
                folder.FolderId = p.Name;
            }

            if (p.Parameters.Items.Count > 0)
            {
                folder.AddAttribute("ROUTE POINT PARAMS", p.Parameters.StringSerializeAs());
            }
            folder.AddAttribute("ROUTE POINT", p.Index.ToString());
            Task.Factory.StartNew(folder.SaveAttributes);

            foreach (RoutePoint sub in p.Subs)
            {
                AddPointFolder(list, folder, sub);
            }

            if (p.Subs.Count == 0)
            {
                list.Add(new Tuple<RoutePoint, DeviceFolder>(p, folder));
            }

            return folder;
        }

        private DeviceMeasurement FromFile(DateTime time)
        {
            if (_measures.Any(m => m.Time == time))
            {
                var oldpath = GetFileName(time);
                if (!string.IsNullOrEmpty(oldpath))
                {
                    if (File.Exists(oldpath))
                    {
                        lock (_ioLock)
                        {
                            var old = oldpath.FileDeserializeAs<DeviceMeasurement>();
                            old.ParentDevice = ParentDevice;
                            old.ParentFolder = this;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// GetPath lists names from this folder up to the root, so it is reversed before combining.
        /// Example: top folder "A" with child "B" gives ActualDirectory\A\B for B. Without a device
        /// the result is empty.
        /// </summary>
        public string GetFullPath()
        {
            if (ParentDevice != null)
            {
                var path = GetPath();
                path.Reverse();
                return Path.Combine(ParentDevice.ActualDirectory, Path.Combine(path.ToArray()));
            }

            return string.Empty;
        }

        /// <summary>
        /// Same relative path, but rooted at the device name instead of its directory.
        /// </summary>
        public string GetFullName()
        {
            if (ParentDevice != null)
            {
                var path = GetPath();
                path.Reverse();
                return Path.Combine(ParentDevice.Name, Path.Combine(path.ToArray()));
            }

            return string.Empty;
        }

        private List<string> GetPath()
        {
            List<string> path = new List<string>() { Name };
            if (ParentFolder != null)
            {
                path.AddRange(ParentFolder.GetPath());
            }

            return path;
        }

        #region Модель представления

        bool _isEditing;
        /// <summary>
        /// Надо-л и режим редактирования папки у модели сущности.
        /// </summary>
        public bool IsEditing
        {
            get
            {
                return _isEditing;
            }

            set
            {
                _isEditing = value;
                OnPropertyChanged("IsEditing");
            }
        }

        string _name;
        /// <summary>
        /// Имя папки.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            // ExplorerPath is derived from Name and is raised too; the directory itself is moved
            // only by Rename.
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                OnPropertyChanged("ExplorerPath");
            }
        }
        [XmlIgnore]
        public string ExplorerPath
        {
            get
            {
                return GetFullPath();
            }
        }

        /// <summary>
        /// Kept as the ID attribute; null when attributes are not loaded or the ID is empty.
        /// </summary>
        public string FolderId
        {
            get
            {
                if (_attributes == null)
                {
                    return null;
                }

                string id = Attributes.Get("ID");
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }

                return null;
            }
            // An empty value removes the ID; either way attributes.xml is written at once, errors
            // are swallowed and FolderId is always raised.
            set
            {
                try
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        RemoveAttrebute("ID");
                    }
                    else
                    {
                        AddAttribute("ID", value);
                    }
                    SaveAttributes();
                }
                catch
                {
                }
                finally
                {
                    OnPropertyChanged("FolderId");
                }
            }
        }
        string _description;
        public string Description
        {
            get
            {
                return _description;
            }
            // Unchanged text is ignored; otherwise the info icon is refreshed and description.txt
            // is written on a background task.
            set
            {
                if (_description == value)
                {
                    return;
                }


                _description = value;
                UpdateInfoImage();

                OnPropertyChanged("Description");
                Task.Factory.StartNew(delegate
                {
                    SaveDescription();
                });
            }
        }

        private void UpdateInfoImage()
        {
            OnPropertyChanged("InfoVisible");
            OnPropertyChanged("InfoImage");
        }

        /// <summary>
        /// Visible when the folder has an ATTACHMENT attribute or a description; errors hide it.
        /// </summary>
        public Visibility InfoVisible
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(GetAttribute("ATTACHMENT"))) return Visibility.Visible;
                    if (string.IsNullOrEmpty(_description)) return Visibility.Collapsed;

                    return Visibility.Visible;
                } catch
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Picks the combined icon when both an attachment and a description are present, the
        /// attachment icon for an attachment alone, and the info icon otherwise.
        /// </summary>
        public string InfoImage
        {
            get
            {
                try
                {
                    bool attachment = !string.IsNullOrEmpty(GetAttribute("ATTACHMENT"));
                    bool description = !string.IsNullOrEmpty(_description);

                    if (attachment && description) return "Images/info_and_attachment.png";
                    if (attachment) return "Images/attachment_circle.png";
                    return "Images/info48.png";
                }
                catch
                {
                    return "Images/info48.png";
                }
            }
        }

        /// <summary>
        /// An empty description deletes description.txt instead of writing an empty file.
        /// </summary>
        private void SaveDescription()
        {
            lock (_ioLock)
            {
                try
                {
                    string decrPath = Path.Combine(GetFullPath(), DESCRIPTIONFILENAME);
                    if (string.IsNullOrEmpty(_description))
                    {
                        if (File.Exists(decrPath))
                        {
                            File.Delete(decrPath);
                        }
                    }
                    else
                    {
                        File.WriteAllText(decrPath, _description);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True when the plugin for the device type implements IConfigParser.
        /// </summary>
        public bool CanParseConfig
        {
            get
            {
                return DeviceBrowserManager.GetPlugin(ParentDevice.Type) is IConfigParser;
            }
        }
        #endregion

        public PortableDevice ParentDevice
        {
            get;
            internal set;
        }
        public DeviceFolder ParentFolder
        {
            get;
            internal set;
        }
        public ObservableCollection<DeviceFolder> Children
        {
            get
            {
                return _children;
            }
        }
        public MeasureCollection Measures
        {
            get
            {
                return _measures;
            }
        }

        private readonly AllChildren _allChildren;
        public AllChildren AllChildren
        {
            get
            {
                return _allChildren;
            }
        }

        private void OnError(Exception exc)
        {
            
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Raises the event on this folder and then on every ancestor.
        /// </summary>
        public void OnPropertyChangedUp(string propertyName)
        {
            OnPropertyChanged(propertyName);
            if (ParentFolder != null)
            {
                ParentFolder.OnPropertyChangedUp(propertyName);
            }
        }

        /// <summary>
        /// Anything that is not a DeviceFolder gives -1; folders compare by Name with
        /// culture-sensitive string comparison.
        /// </summary>
        public int CompareTo(object obj)
        {
            DeviceFolder folder = obj as DeviceFolder;
            if (folder == null)
            {
                return -1;
            }

            return Name.CompareTo(folder.Name);
        }

        public string DeviceType
        {
            get
            {
                return ParentDevice.Type;
            }
        }

        /// <summary>
        /// Nearest connection set on this folder or an ancestor, falling back to the device's.
        /// </summary>
        private ConnectionSettings GetValidConnection()
        {
            if (SelectedConnection != null)
            {
                return SelectedConnection;
            }

            if (ParentFolder != null)
            {
                return ParentFolder.GetValidConnection();
            }

            return ParentDevice.SelectedConnection;
        }

        public ConnectionSettings ValdConnection
        {
            get
            {
                return GetValidConnection() ;
            }
        }

        /// <summary>
        /// Full path, or the bare name when building the path throws.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return GetFullPath();
            }
            catch
            {
                return Name;
            }
        }


        /// <summary>
        /// When several entries share an index, the first name is kept.
        /// </summary>
        public Dictionary<uint, string> ChannelNames()
        {
            Dictionary<uint, string> ret = new Dictionary<uint, string>();
            var channels = GetChannelNames();
            if (channels != null)
            {
                foreach(var channel in channels.Items)
                {
                    if (!ret.ContainsKey(channel.Index))
                    {
                        ret.Add(channel.Index, channel.Name);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs the highlight lookup on the calling thread; a folder whose subtree has no HL entry
        /// ends up with Black.
        /// </summary>
        public DataSetHighlight GetHighLight()
        {
            GetHighlight();
            if (_highlight == null)
            {
                return null;
            }

            return new DataSetHighlight() { Color = Privilix.Portable.DataModel.Highlight.FromColor(_highlight.Value) };
        }

        public IFolder Owner
        {
            get
            {
                return ParentFolder;
            }
        }

        public IEnumerable<IFolder> Folders
        {
            get
            {
                foreach (var folder in Children)
                {
                    yield return folder;
                }
            }
        }

        public IEnumerable<IDataSet> DataSets
        {
            get
            {
                foreach (var set in Measures)
                {
                    yield return set;
                }
            }
        }

        /// <summary>
        /// ATTACHMENT holds a file name relative to this folder's directory; null when it is unset
        /// or the file does not exist.
        /// </summary>
        public string GetAttachmentPath()
        {
            string attachment = GetAttribute("ATTACHMENT");
            if (!string.IsNullOrEmpty(attachment))
            {
                string filePath = Path.Combine(GetFullPath(), attachment);
                if (File.Exists(filePath))
                    return filePath;
            }
            return null;
        }
    }
}
