namespace JalvaRel.Server.Routes
{
    /// <summary>
    /// Keys of a 3I route point's parameters (RouteProcessorV2, RoutePointParamList.Default3I): the channel mode
    /// (device mode minus one), the warning and alarm levels, and the point's place in the route.
    /// </summary>
    public enum RouteParamKeys
    {
        Mode = 1,
        WarningMode = 2,
        AlarmMode = 3,
        Ordinal = 4
    }
}
