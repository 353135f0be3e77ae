/*
 * Formats monitoring object names for reports.
 */
using JalvaRel.CommonObjects;
using System;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Tools {
    /// <summary>
    /// Расширения функционала отчетных классов данных объекта мониторинга
    /// </summary>
    public static class ReportExtensions {
        /// <summary>
        /// Direct children of commonAncestor and objects without an owner get their own name;
        /// others get owner and name, so Pump under Station gives Station/Pump. Any exception, such
        /// as one from a null ancestor, also yields the plain name.
        /// </summary>
        public static string GetObjectName(this GeoObject obj, GeoObject commonAncestor) {
            try {
                if (commonAncestor.Children.Contains(obj)) {
                    return obj.Name;
                }
                else if (obj.Owner == null)
                    return obj.Name;
                else
                    return string.Format("{0}/{1}", obj.Owner.Name, obj.Name);
            }
            catch {
                return obj.Name;
            }
        }
    }
}
