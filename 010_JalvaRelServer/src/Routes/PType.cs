namespace JalvaRel.Server.Routes
{
    /// <summary>
    /// Keys of the parameters that tell which point a version 1 route point is (RouteProcessorV1 reads them by their
    /// GETPARAM number): its id, its measurement type and its channel. Two routes hold the same point when these
    /// agree (RoutePointParamList.Same).
    /// </summary>
    public static class PType
    {
        public const int Id = 1;
        public const int Type = 2;
        public const int Channel = 3;
    }
}
