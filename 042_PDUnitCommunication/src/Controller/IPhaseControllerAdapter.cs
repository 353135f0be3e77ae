namespace PDUnit.Communication.Controller
{
    /// <summary>
    /// Writes one block of device cycles into the controller's phase map localData[MP, MC]
    /// (phase bin, cycle coordinate); f is the cycle count that spans the MC coordinates.
    /// </summary>
    public interface IPhaseControllerAdapter<T>
    {
        int MC { get; set; }
        int MP { get; set; }
        bool IsBipolar { get; set; }
        void Append(T cycles, float[,] localData, float f);
    }
}
