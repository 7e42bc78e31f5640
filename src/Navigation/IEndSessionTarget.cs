namespace JalriTor.Navigation
{
    /// <summary>
    /// A section that can end its session and return to its main screen.
    /// </summary>
    public interface IEndSessionTarget
    {
        void EndSessionAndReturnToMainScreen();
    }
}
