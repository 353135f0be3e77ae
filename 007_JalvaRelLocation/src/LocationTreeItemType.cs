namespace JalvaRel.Location
{
    /// <summary>
    /// Role of a node of a cable route.
    /// </summary>
    public enum LocationTreeItemType
    {
        /// <summary>Start of the route (measuring end).</summary>
        Start,
        /// <summary>Start of the route as a junction of several lines.</summary>
        And,
        Element,
        Joint,
        LeftHaul,
        RightHaul,
        MeasureObject,
        DistributionNode,
        /// <summary>Far end of the route.</summary>
        End,
    }
}
