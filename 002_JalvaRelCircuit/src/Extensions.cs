/*
 * Holds static helpers for circuit elements and their attachments. `Initialize` scans the given
 * assemblies for `ICItem` and `IAttachmentVisual` types. `ToElement`, `ToAttachment`,
 * `GetElementType` and `GetConnectionType` fall back to those lists whenever `Type.GetType` cannot
 * resolve a stored type name. The file also converts between `ICItem` and its save form
 * `SavePackageItem` and provides geometry helpers that read an item's `P0`/`P1` endpoints.
 * `GetNeighbours` walks point connections outward from both ends of an attachment's parent item to
 * find the nearest items that carry attachments.
 */
using netExtensionLib.Plugin;
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace JalvaRel.Circuit
{
    public static class Extensions
    {
        /// <summary>
        /// Maps a value linearly from [min, max] to [minScale, maxScale] and clamps the result. For
        /// example, 5 in [0, 10] scaled to [0, 100] gives 50, and 15 gives 150, which is clamped to
        /// 100. When min equals max the division yields NaN or infinity, so the method returns
        /// minScale.
        /// </summary>
        public static double Scale(this double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + ((value - min) / (max - min) * (maxScale - minScale));
            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                return minScale;
            }

            return result < minScale ? minScale : result > maxScale ? maxScale : result;
        }
        public static IEnumerable<CircuitPoint> AllPoints(this ICItem item)
        {
            if (item == null)
            {
                yield break;
            }

            yield return item.P0;
            yield return item.P1;
        }
        public static IEnumerable<CircuitPoint> AllPoints(this SavePackageItem item)
        {
            if (item == null)
            {
                yield break;
            }

            yield return item.P0;
            yield return item.P1;
        }

        /// <summary>
        /// This is an exact floating-point comparison; `IsVerticalEps` accepts a small offset.
        /// </summary>
        public static bool IsVertical(this ICItem item) => item.P0.X == item.P1.X;

        /// <summary>
        /// Treats the item as vertical when the X values of its endpoints differ by less than 3.
        /// For example, 100 and 102.5 count as vertical, while 100 and 103 do not.
        /// </summary>
        public static bool IsVerticalEps(this ICItem item)
        {
            var eps = 3;
            return Math.Abs(item.P0.X - item.P1.X) < eps;
        }
        /// <summary>
        /// Must run before any lookup that reaches `elementTypes` or `attachmentTypes`. Without it,
        /// `GetElementType` throws on an unresolved name, and `ToElement` and `ToAttachment` return
        /// null.
        /// </summary>
        public static void Initialize(params Assembly[] asm)
        {
            elementTypes = InitTypes<ICItem>(asm);
            attachmentTypes = InitTypes<IAttachmentVisual>(asm);
        }


        static List<Type>? elementTypes;
        static List<Type>? attachmentTypes;
        public static ElementConnectionType GetConnectionType(this SavePackageItem packageItem)
        {
            try
            {
                // On the first call, creates one prototype of each element type and caches the
                // list. Types whose constructor throws are skipped, and later `Initialize` calls
                // do not rebuild this cache.
                if (items == null)
                {
                    items = new List<ICItem>();
                    foreach (var type in elementTypes!)
                    {
                        try
                        {
                            items.Add(Activator.CreateInstance(type) as ICItem);
                        }
                        catch { }
                    }
                }

                // Matches the stored type name against each prototype's runtime full name. An
                // unknown type or any exception gives `ElementConnectionType.None`.
                var item = items.FirstOrDefault(i => i.GetType().FullName == packageItem.Type);
                if (item == null)
                    return ElementConnectionType.None;
                return item.ConnectionType;
            }
            catch
            {
                return ElementConnectionType.None;
            }
        }

        static List<ICItem>? items;
        /// <summary>
        /// Returns the types that `PluginLoader` reports as assignable to `T`; if the scan throws,
        /// it returns an empty list.
        /// </summary>
        private static List<Type> InitTypes<T>(params Assembly[] asm)
        {
            try
            {
                var list = new List<Type>();
                foreach (var all in asm)
                {
                    list.AddRange(netExtensionLib.Plugin.PluginLoader.Current.GetAssignableAssemblies(typeof(T), asm));
                }
                return list;
            }
            catch
            {
                return new List<Type>();
            }
        }
        /// <summary>Creates new instance IAttachmentVisual object from specified IAttachmentVisual.</summary>
        /// <param name="attachment">IAttachmentVisual object</param>
        /// <returns></returns>
        public static IAttachmentVisual Clone(this IAttachmentVisual attachment)
        {
            // Serializing to a string and back gives a separate `Attachment` object. The `Type`
            // field is then set to the visual's runtime type name, so `ToAttachment` creates the
            // same kind of visual.
            var result = attachment.Attachment.StringSerializeAs().StringDeserializeAs<Attachment>();
            result.Type = attachment.GetType().FullName;
            return result.ToAttachment();
        }
        /// <summary>Creates IAttachmentVisual object from specified Attachment.</summary>
        /// <param name="attachment">Attachment object</param>
        /// <returns></returns>
        public static IAttachmentVisual? ToAttachment(this Attachment attachment)
        {
            try
            {
                // `Type.GetType` resolves assembly-qualified names and types reachable without a
                // qualifier. Other names are matched by full name against the plugin types
                // collected in `Initialize`.
                var type = Type.GetType(attachment.Type);
                if (type == null)
                {
                    type = attachmentTypes!.FirstOrDefault(s => s.FullName == attachment.Type);
                }

                if (type == null)
                {
                    return null;
                }

                var cItem = Activator.CreateInstance(type) as IAttachmentVisual;
                if (cItem == null)
                {
                    return null;
                }
                // The visual keeps the given `Attachment` object itself, not a copy.
                cItem.Attachment = attachment;
                return cItem;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>Creates new instance ICItem from specified ICItem.</summary>
        /// <param name="item">ICItem object</param>
        /// <returns></returns>
        public static ICItem? Clone(this ICItem item) => item.ToSavePackage().ToElement();

        /// <summary>
        /// Resolves a stored type name the same way as `ToElement`, but without catching
        /// exceptions, so `Initialize` must have run first.
        /// </summary>
        public static Type? GetElementType(this SavePackageItem item)
        {
            var type = Type.GetType(item.Type);
            if (type == null)
            {
                type = elementTypes!.FirstOrDefault(s => s.FullName == item.Type);
            }
            return type;
        }
        /// <summary>Creates ICItem from specified SavePackageItem.</summary>
        /// <param name="item">SavePackageItem object</param>
        /// <returns></returns>
        public static ICItem? ToElement(this SavePackageItem item)
        {
            try
            {
                var type = Type.GetType(item.Type);
                if (type == null)
                {
                    type = elementTypes!.FirstOrDefault(s => s.FullName == item.Type);
                }

                ICItem? cItem = null;
                if (type == null)
                {
                    return null;
                }

                cItem = Activator.CreateInstance(type) as ICItem;
                if (cItem == null)
                {
                    return null;
                }

                // `P0`, `P1` and `Settings` are assigned by reference, so the new element shares
                // them with the package item. `Clone(ICItem)` still gets independent copies
                // because `ToSavePackage` clones those three values first.
                cItem.Order = item.Order;
                cItem.Id = item.Id;
                cItem.P0 = item.P0;
                cItem.P1 = item.P1;
                cItem.Settings = item.Settings;
                return cItem;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>Creates new SavePackageItem from specified ICItem.</summary>
        /// <param name="item">ICItem object</param>
        /// <returns></returns>
        public static SavePackageItem ToSavePackage(this ICItem item) => new()
        {
            Type = item.GetType().FullName!,
            Id = item.Id,
            Order = item.Order,
            P0 = item.P0.Clone(),
            P1 = item.P1.Clone(),
            Settings = item.Settings.Clone(),
        };

        public static bool IsHorizontal(this ICItem item) => item.P0.Y == item.P1.Y;

        public static bool IsHorizontalEps(this ICItem item)
        {
            var eps = 3;
            return Math.Abs(item.P0.Y - item.P1.Y) < eps;
        }


        private static double DegreeToRadian(this double angle) => Math.PI * angle / 180.0;

        private static double RadianToDegree(this double angle) => angle * (180.0 / Math.PI);

        public static double GetAngle(this ICItem item)
        {
            // The arctangent of the slope gives an angle between -90 and 90 degrees, and it is the
            // same for P0→P1 and P1→P0. A vertical item gives ±90; for example, (0,0) to (10,10)
            // gives 45.
            return Math.Atan((item.P1.Y - item.P0.Y) / (item.P1.X - item.P0.X)).RadianToDegree();
        }
        public static double Distance(this Point point, double x, double y) => Math.Sqrt(Math.Pow(point.X - x, 2) + Math.Pow(point.Y - y, 2));

        public static Point[] GetRect(this ICItem item)
        {
            //Width, height
            var rect = new Point[4];
            // Each half-width is at least 5, because widths under 10 are raised to 10, and the
            // half-height is half the P0–P1 distance. For example, P0 (0,0), P1 (0,40) and Width 4
            // give center (0,20) and corners (-5,0), (5,0), (5,40), (-5,40) before rotation.
            var width = Math.Max(item.Width, 10) / 2;
            var height = item.P0.DistanceTo(item.P1) / 2;
            var center = GetCenter(item);
            rect[0] = new Point(center.X - width, center.Y - height);
            rect[1] = new Point(center.X + width, center.Y - height);
            rect[2] = new Point(center.X + width, center.Y + height);
            rect[3] = new Point(center.X - width, center.Y + height);
            var sourceCenter = center;
            for (var i = 0; i < rect.Length; i++)
            {
                // The rectangle is built upright and then rotated about the center by the item's
                // `Angle` property taken modulo 360, not by `GetAngle`.
                rect[i] = CircuitPoint.RotatePoint(rect[i], sourceCenter, item.Angle % 360);
            }
            return rect;
        }

        public static Point GetCenter(this ICItem item)
        {
            var x = (item.P0.X + item.P1.X) / 2.0;
            var y = (item.P0.Y + item.P1.Y) / 2.0;

            return new Point(x, y);
        }

        public static double GetHeight(this ICItem item) => Math.Abs(item.P0.Y - item.P1.Y);

        public static CircuitPoint NearestPoint(this ICItem item, Point screenPoint)
        {
            var points = item.AllPoints();
            // Sorts the two endpoints by distance to the screen point. `OrderBy` is stable, so on
            // a tie `P0` is returned.
            var preparedPoints = points.Select(p => new { p, d = p.Distance(screenPoint.X, screenPoint.Y) }).OrderBy(i => i.d).Select(i => i.p);
            return preparedPoints.FirstOrDefault();
        }


        public static IEnumerable<Attachment> GetNeighbours(this CircuitDesigner designer, Attachment source)
        {
            // Searches outward from each end of the attachment's parent item and interleaves the
            // two result lists.
            var item = designer.Items.FirstOrDefault(p => p.Id == source.ParentId);
            var cp0 = item!.P0;
            var cp1 = item.P1;
            var seq0 = new List<Attachment>();
            var seq1 = new List<Attachment>();
            var result = new List<Attachment>();
            GetFirstWithAttachment(designer, cp0, seq0);
            GetFirstWithAttachment(designer, cp1, seq1);
            // For example, seq0 = A, B and seq1 = C give A, C, B, so the nearest attachments from
            // both sides come first.
            for (var i = 0; i < Math.Max(seq0.Count, seq1.Count); i++)
            {
                if (i < seq0.Count)
                {
                    result.Add(seq0[i]);
                }

                if (i < seq1.Count)
                {
                    result.Add(seq1[i]);
                }
            }
            return result;

        }

        private static void GetFirstWithAttachment(CircuitDesigner designer, CircuitPoint startPoint, List<Attachment> sensors)
            => GetFirstWithAttachment(designer, startPoint, sensors, new HashSet<ICItem>());

        private static void GetFirstWithAttachment(CircuitDesigner designer, CircuitPoint startPoint, List<Attachment> sensors, HashSet<ICItem> visited)
        {
            // Finds items that have any endpoint whose `Connections` contain the start point's id.
            // The query is deferred and is enumerated again by the second loop.
            var items = designer.Items.Where(p => p.AllPoints().Any(i => i.Connections.Any(t => t == startPoint.Id)));
            var have = false;
            foreach (var item in items)
            {
                var sensorsTmp = designer.Attachments[item.Id].Select(p => p.Attachment);
                var ccc = sensorsTmp.Count();
                if (ccc != 0)
                {
                    sensors.AddRange(sensorsTmp);
                    have = true;
                }
            }
            // The search stops at the first ring of connected items that has attachments, and it
            // collects all of that ring's attachments. Only when none of them has any does it
            // continue past them.
            if (!have)
            {
                foreach (var item in items)
                {
                    // Takes the item's first endpoint that is not connected to the start point,
                    // usually the far end. The item is recursed through only if that endpoint has
                    // connections and the item has not been visited, which keeps loops in the
                    // circuit from recursing forever.
                    var point = item.AllPoints().FirstOrDefault(p => !p.Connections.Any(t => t == startPoint.Id));
                    if (point.Connections.Any() && visited.Add(item))
                        GetFirstWithAttachment(designer, point, sensors, visited);
                }
            }
        }
    }
}
