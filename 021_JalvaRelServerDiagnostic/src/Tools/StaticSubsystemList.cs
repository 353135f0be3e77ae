/*
 * Loads the subsystem collection once, from stored data under the key SUBSYSTEMSETTINGS, when the
 * class is first used. It turns numeric ids into subsystem names and expressions. Each resolver
 * builds its id-keyed dictionary on its first call and reuses it afterwards. Both return null when
 * the collection did not load, when the id is unknown, or on any error.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Jalvarel.Expert.Kernel;
using JalvaRel.CommonObjects;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public static class StaticSubsystemList
    {
        public static SubsystemCollection Items => items;

        public static string ResolveName(double value)
        {
            try
            {
                if (items == null)
                {
                    return null;
                }

                // Convert.ToInt32 rounds the double to the nearest integer, with ties going to the
                // even value, so 4.6 looks up id 5.
                var id = System.Convert.ToInt32(value);

                if (names == null)
                {
                    names = new Dictionary<int, string>();

                    foreach (var o in items.Subsystems)
                    {
                        var name = o.Expressions.ParseGet(o.Name);
                        // The first subsystem with a given external id wins; later duplicates and
                        // empty names are dropped.
                        if (!string.IsNullOrEmpty(name) && !names.ContainsKey((int)o.ExternalId))
                        {
                            names.Add((int)o.ExternalId, name);
                        }
                    }
                }

                if (names.TryGetValue(id, out var result))
                {
                    return result;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public static string ResolveExpression(double value)
        {
            try
            {
                if (items == null)
                {
                    return null;
                }

                var id = System.Convert.ToInt32(value);

                if (expressions == null)
                {
                    expressions = new Dictionary<int, string>();

                    // Positive keys hold the message-list expression, and the negated id holds the
                    // user-action expression, so -7 returns the action expression of subsystem 7.
                    // An action expression is stored only when that subsystem's message-list
                    // expression was stored.
                    foreach (var u in items.Subsystems.Where(i => !string.IsNullOrEmpty(i.MessageListExpression)))
                    {
                        var expression = u.Expressions.Get(u.MessageListExpression);
                        if (!string.IsNullOrEmpty(expression) && !expressions.ContainsKey((int)u.ExternalId))
                        {
                            expressions.Add((int)u.ExternalId, expression);

                            if (!string.IsNullOrEmpty(u.UserActionExpression))
                            {
                               var actionExpression = u.Expressions.Get(u.UserActionExpression);

                               if (!string.IsNullOrEmpty(actionExpression) && !expressions.ContainsKey((int)u.ExternalId * -1))
                               {
                                   expressions.Add((int)u.ExternalId * -1, actionExpression);
                               }
                            }
                        }
                    }
                }

                if (expressions.TryGetValue(id, out var result))
                {
                    return result;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static SubsystemCollection Initialize()
        {
            try
            {
                // A missing data source or record gives a null collection, and then both resolvers
                // return null.
                var data = DataSourceAdapter.Current?.GetStoredData("SUBSYSTEMSETTINGS");
                if (data == null)
                {
                    return null;
                }

                return SubsystemCollection.FromByteArray(data.Data);
            }
            catch
            {
                return null;
            }
        }

        public static CultureInfo Culture { get; set; } = Thread.CurrentThread.CurrentCulture;

        /// <summary>
        /// Runs once in the static initializer; the field is readonly, so the collection is never
        /// reloaded.
        /// </summary>
        private static readonly SubsystemCollection items = Initialize();

        /// <summary>
        /// Both dictionaries are filled on first use and never rebuilt.
        /// </summary>
        private static Dictionary<int, string> expressions, names;
    }
}
