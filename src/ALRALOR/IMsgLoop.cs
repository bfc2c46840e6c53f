namespace ALRALOR
{
    /// <summary>
    /// A message loop with its own worker: run, quit, pause and resume it, and wait for it.
    /// </summary>
    public interface IMsgLoop
    {
        void Run();
        void Quit();
        void Pause();
        void Resume();
        void Join();
        bool IsRunning();
        bool IsPausing();
        bool IsRunningBeforePause();
    }
}
