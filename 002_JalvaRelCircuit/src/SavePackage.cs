/*
 * Holds a saved circuit (drawing size, labels, files, groups, device attachments, settings and
 * line items) and round-trips it through XML bytes. CheckConnections links item endpoints lying
 * within 5 units, and FixConnectionDoublePoints then snaps the linked points together. ToLeftTop
 * moves the drawing to the top left, Trim and TrimClone reduce it to one group, and GetSurround
 * with FindNeighbours follow item connections outward from a device to find the nearest other
 * devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using netExtensionLib.Xml;

namespace JalvaRel.Circuit
{
    public class SavePackage
    {
        /// <summary>
        /// Excluded from the XML, so a title does not survive ToByteArray and FromByteArray.
        /// </summary>
        [XmlIgnore]
        public string Title { get; set; }
        public string A { get; set; } = "A";
        public string B { get; set; } = "B";
        public string C { get; set; } = "C";



        // размер сохранения
        private double _width = 1024;
        private double _height = 1024;
        public double Width
        {
            get => _width;
            set => _width = value;
        }
        public double Height
        {
            get => _height;
            set => _height = value;
        }

        // подписи
        private List<CircuitLabel> _labels = new List<CircuitLabel>();
        public List<CircuitLabel> Labels
        {
            get => _labels;
            set => _labels = value;
        }

        // присоединённые файлы
        private List<AttachedFile> _files = new List<AttachedFile>();
        public List<AttachedFile> Files
        {
            get => _files;
            set => _files = value;
        }

        // группы
        private List<ItemGroup> _groups = new List<ItemGroup>();
        public List<ItemGroup> Groups
        {
            get => _groups;
            set => _groups = value;
        }

        // присоединения
        private List<Attachment> _attachments = new List<Attachment>();
        public List<Attachment> Attachments
        {
            get => _attachments;
            set => _attachments = value;
        }




        // элементы цепи
        private List<SavePackageItem> _items = new List<SavePackageItem>();
        public List<SavePackageItem> Items
        {
            get => _items;
            set => _items = value;
        }

        /// <summary>
        /// Call after CheckConnections, since only points with recorded connections are moved.
        /// </summary>
        public void FixConnectionDoublePoints()
        {
            FixConnectionDoublePoints(Items);
        }
        private static void FixConnectionDoublePoints(IEnumerable<SavePackageItem> items)
        {
            // Keeps the first point seen for each Id, so a later point with a duplicate Id is
            // neither indexed nor moved.
            var map = new Dictionary<Guid, CircuitPoint>();
            foreach (var v in items.SelectMany(i => i.AllPoints()))
            {
                if (!map.ContainsKey(v.Id))
                    map.Add(v.Id, v);
            }
            // A connected point closer than 5 units is snapped onto the point holding the
            // connection, and ids not in the package are skipped. A point already snapped can be
            // moved again by another partner visited later.
            foreach (var v in map.Values.Where(v=>v.Connections.Count > 0))
            {
                foreach (var c in v.Connections)
                {
                    if (!map.TryGetValue(c, out var d))
                        continue;
                    if (v.IsEquals(d))
                        continue;
                    if (v.IsClose(d, 5))
                    {
                        d.X = v.X;
                        d.Y = v.Y;
                    }
                }
            }
        }
        /// <summary>
        /// Lazy; items with a non-finite or extreme endpoint, and items whose ToElement returns
        /// null, are dropped without error.
        /// </summary>
        public IEnumerable<ICItem> Unpack()
        {
            foreach (var i in Items)
            {
                if(!IsValid(i.P0) || !IsValid(i.P1))
                    continue;
                var el = i.ToElement();
                if (el != null)
                    yield return el;
            }
        }
        /// <summary>
        /// The BOM flag only affects GetPreamble, so the bytes hold just the XML text;
        /// FromByteArray decodes with the same encoding.
        /// </summary>
        public byte[] ToByteArray()
        {
            return new UTF8Encoding(true).GetBytes(this.StringSerializeAs<SavePackage>());
        }
        public static SavePackage FromByteArray(byte[] data)
        {
            return new UTF8Encoding(true).GetString(data).StringDeserializeAs<SavePackage>();
        }
        /// <summary>
        /// Removes in place every item of another group; looping over a snapshot array lets Items
        /// change during the loop.
        /// </summary>
        public void Trim(ItemGroup group)
        {
            var items = Items.ToArray();
            foreach (var item in items)
            {
                if (item.Settings.GroupId != group.Id)
                    Items.Remove(item);
            }
        }

        /// <summary>
        /// A device without its own L inherits the attachment's Offset, written into the stored
        /// DevId itself.
        /// </summary>
        public DevId FindDevice(uint deviceKey, uint channel)
        {
            var attach = Attachments.FirstOrDefault(a => a.Devices.Any(d => d.D == deviceKey && d.C == channel));
            if (attach == null)
                return null;
            var devid = attach.Devices.FirstOrDefault(d => d.D == deviceKey && d.C == channel);
            if (devid == null)
                return null;
            if (devid.L == null)
                devid.L = attach.Offset;
            return devid;
        }
        
        // найти группу, из которой сделан текущий пакет сохранения
        [XmlIgnore]
        public Guid? SourceGroupId { get; private set; }

        /// <summary>
        /// Items of the group are deep-cloned, while attachments, groups and files go into new
        /// lists that reference the same objects. Labels and settings are not carried over, and
        /// null is returned when the group has no items.
        /// </summary>
        public SavePackage TrimClone(Guid groupId)
        {
            var result = new SavePackage
            {
                SourceGroupId = groupId
            };
            result.Attachments.AddRange(Attachments);
            result.Groups.AddRange(Groups);
            result.Files.AddRange(Files);
            result.Width = Width;
            result.Height = Height;
            foreach (var item in Items.Where(i => i.Settings.GroupId == groupId))
            {
                result.Items.Add(item.Clone());
            }
            return result.Items.Count > 0 ? result : null;
        }


        /// <summary>
        /// For each attachment with a RelativePosition whose parent is in Items, yields a new point
        /// at the average of the parent's points plus the offset: average (5,10) with offset (3,-2)
        /// gives (8,8).
        /// </summary>
        private IEnumerable<CircuitPoint> AttachmentPoints()
        {
            var atts = from a in Attachments
                       join b in Items on a.ParentId equals b.Id
                       where a.RelativePosition != null
                       select new { a, b };
            foreach (var item in atts)
            {
                var x = Extensions.AllPoints(item.b).Average(p=>p.X);
                var y = Extensions.AllPoints(item.b).Average(p => p.Y);
                yield return new CircuitPoint(
                    x + item.a.RelativePosition.X,
                    y + item.a.RelativePosition.Y);
            }

        }

        /// <summary>
        /// Shifts item points and the anchors of labels with text so the smallest X and Y land on
        /// the offsets, and outputs the largest shifted X and Y (0 when nothing is moved).
        /// Attachment points count toward both but are fresh objects, so their shift is not kept.
        /// Example: minimum (100,50), offsets (10,10), point (300,250) becomes (210,210).
        /// </summary>
        public void ToLeftTop(out double maxX, out double maxY, double xoffset = 0, double yoffset = 0)
        {
            maxX = 0;
            maxY = 0;
            if(Items.Count == 0)
                return;

            // ToArray fixes the set first, so attachment points come from unshifted item
            // coordinates.
            var points = Items.SelectMany(i => i.AllPoints())
                .Concat(Labels.Where(l => !string.IsNullOrEmpty(l.Text))
                    .Select(l => l.C))
                .Concat(AttachmentPoints())
                .Where(p=>IsValid(p))
                .ToArray();
            if(points.Length == 0)
                return;
            var x = points.Min(p => p.X);
            var y = points.Min(p => p.Y);

            foreach (var pt in points)
            {
                pt.X -= x;
                pt.Y -= y;
                pt.X += xoffset;
                pt.Y += yoffset;
                maxX = Math.Max(pt.X, maxX);
                maxY = Math.Max(pt.Y, maxY);
                if (!IsValid(pt))
                    Console.WriteLine(1);
            }
            // A height under 10 is replaced by the width: maxX 400 with maxY 0 reports 400 by 400.
            if (maxY < 10)
                maxY = maxX;
        }


        public IEnumerable<Guid> DistinctGroups()
        {
            return _items.Select(i => i.Settings.GroupId).Distinct();
        }

        public IEnumerable<DevId> GetDevices()
        {
            // Only attachments whose parent item is still in this package contribute devices, so
            // those of items removed by Trim are skipped.
            return from a in Attachments
                   join b in _items on a.ParentId equals b.Id
                   select a into a
                   from d in a.Devices
                   select d;
        }

        public IEnumerable<Attachment> GetAttachments()
        {
            return from a in Attachments
                   join b in _items on a.ParentId equals b.Id
                   select a;
        }

        /// <summary>
        /// Each endpoint of a gains a link to b's P0 if within 5 units, otherwise to b's P1. Only
        /// a's points change here; the reverse link comes when the pair is visited the other way
        /// round.
        /// </summary>
        public void CheckConnections()
        {
            foreach (var a in _items)
            {
                foreach (var b in _items)
                {
                    if (!ReferenceEquals(a, b))
                    {
                        if (a.P0.IsClose(b.P0, 5))
                            a.P0.AddConnection(b.P0.Id);
                        else if(a.P0.IsClose(b.P1, 5))
                            a.P0.AddConnection(b.P1.Id);
                        if (a.P1.IsClose(b.P0, 5))
                            a.P1.AddConnection(b.P0.Id);
                        else if (a.P1.IsClose(b.P1, 5))
                            a.P1.AddConnection(b.P1.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk along connection ids. used is shared across the recursion, so each
        /// point id is followed once and cycles end. Every other item owning a reached id yields
        /// its first attachment's devices with its midpoint distance to source, then the walk
        /// continues from it.
        /// </summary>
        public IEnumerable<KeyValuePair<double, DevId>> GetSurround(SavePackageItem source, SavePackageItem item, List<Guid> used)
        {
            foreach (var p0 in item.GetPoints())
            {
                foreach (var sp in p0.Connections)
                {
                    if (used.Contains(sp))
                        continue;
                    used.Add(sp);
                    foreach (var i in _items.Where(i => i.GetPoints().Select(p => p.Id).Contains(sp)))
                    {
                        if (ReferenceEquals(i, item))
                            continue;
                        var attach = _attachments.FirstOrDefault(a => a.ParentId == i.Id);
                        if(attach != null)
                        {
                            var distance = i.DistanceTo(source);
                            foreach (var v in attach.Devices)
                            {
                                if (v.L == null)
                                    v.L = attach.Offset;
                                yield return new KeyValuePair<double, DevId>(distance, v);
                            }
                        }
                        foreach (var v in GetSurround(source, i, used))
                        {
                            yield return v;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Walks from the parent item of id's attachment and returns up to maxCount other devices,
        /// nearest first, skipping repeats and, with samePhase, any of another P. The count is
        /// checked after yielding, so maxCount of 0 or less still yields one device.
        /// </summary>
        public IEnumerable<DevId> FindNeighbours(DevId id, bool samePhase = true, int maxCount = 4)
        {
            var sourceAttachment = _attachments.FirstOrDefault(a => a.Devices.Any(d => d.IsEquals(id)));
            if (sourceAttachment == null)
                yield break;
            var source = Items.FirstOrDefault(i => i.Id == sourceAttachment.ParentId);
            if (source == null)
                yield break;

            var used = new List<DevId>();
            var count = 0;
            foreach (var v in GetSurround(source, source, new List<Guid>())
                .OrderBy(i => i.Key)
                .Select(i => i.Value))
            {
                if (v.IsEquals(id))
                    continue;
                if (samePhase && id.P != v.P)
                    continue;
                if (used.Contains(v))
                    continue;
                used.Add(v);
                yield return v;
                if (++count >= maxCount)
                    break;
            }
        }

        private SettingsCollection _settings = new SettingsCollection();
        public SettingsCollection Settings { get => _settings; set => _settings = value; }

        // точка с конечными координатами
        internal static bool IsValid(CircuitPoint p)
        {
            return IsValid(p.X) && IsValid(p.Y);
        }
        /// <summary>
        /// The exact extremes fail too, so double.MaxValue and double.MinValue count as invalid.
        /// </summary>
        internal static bool IsValid(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && v > double.MinValue && v < double.MaxValue;
        }
    }
}
