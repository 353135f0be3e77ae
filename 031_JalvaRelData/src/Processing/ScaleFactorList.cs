using System;
using System.Collections.Generic;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// The slowing factors the user can choose from (kept as XML), and the list the application uses now with the
    /// callback that saves it.
    /// </summary>
    public class ScaleFactorList
    {
        public List<ScaleFactor> Items { get; set; } = new List<ScaleFactor>();

        public static ScaleFactorList Current { get; set; }

        public static Action SaveCallback { get; set; }
    }
}
