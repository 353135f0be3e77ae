namespace JalvaRel.Server.ComplexSignals
{
    /// <summary>
    /// Класс выражения мат.функции
    /// </summary>
    public class CodePattern
    {
        public int Id { get; set; }
        /// <summary>
        /// Text containing GetMaxVariableValue or GetSumVariableValue is not compiled.
        /// </summary>
        public string Code { get; set; }
    }
}
