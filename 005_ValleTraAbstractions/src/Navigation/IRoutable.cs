namespace ValleTra.Abstractions.Navigation
{
    /// <summary>
    /// Interface for router views
    /// </summary>
    public interface IRoutable
    {
        /// <summary>
        /// Takes no arguments, so no parameter values arrive through this call.
        /// </summary>
        void OnParametersSet();
    }
}
