/*
 * The parameters of a recorded pause (SleepCommand): its length in milliseconds.
 */
namespace AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands
{
    public class SleepCommandParams : ICommandParams
    {
        public float duration;
    }
}
