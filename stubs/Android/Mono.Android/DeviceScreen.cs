// Stand-in for the Android device: what the device shows above the app (alerts, action sheets,
// permission and credential prompts) and the answer the user gives on it.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Android.StandIn
{
    public sealed class DevicePrompt
    {
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public IReadOnlyList<string> Buttons { get; internal set; }
        internal TaskCompletionSource<string> Answer { get; } = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public static class DeviceScreen
    {
        static readonly List<DevicePrompt> prompts = new List<DevicePrompt>();
        static readonly List<string> shown = new List<string>();

        /// <summary>The device's clipboard (shown on the screen).</summary>
        public static string Clipboard { get; set; }

        /// <summary>Shows a passing line (a toast, the browser opening, a vibration) in the next screen print.</summary>
        public static void Show(string line)
        {
            lock (shown) shown.Add(line);
        }

        /// <summary>The passing lines shown since the last call.</summary>
        public static IReadOnlyList<string> TakeShown()
        {
            lock (shown)
            {
                var lines = shown.ToArray();
                shown.Clear();
                return lines;
            }
        }

        /// <summary>Answers the given prompt (null dismisses it); false when it is no longer open.</summary>
        public static bool Answer(DevicePrompt prompt, string button)
        {
            lock (prompts)
            {
                if (!prompts.Remove(prompt)) return false;
            }
            prompt.Answer.TrySetResult(button);
            return true;
        }

        /// <summary>The data folder of the device, set by the launcher.</summary>
        public static string DataFolder { get; set; }

        /// <summary>Prompts open on the screen, the newest last.</summary>
        public static IReadOnlyList<DevicePrompt> Prompts
        {
            get { lock (prompts) return prompts.ToArray(); }
        }

        /// <summary>Shows a prompt and completes with the button the user answers (null when dismissed).</summary>
        public static Task<string> ShowPromptAsync(string title, string message, params string[] buttons)
        {
            var prompt = new DevicePrompt { Title = title, Message = message, Buttons = buttons };
            lock (prompts) prompts.Add(prompt);
            return prompt.Answer.Task;
        }

        /// <summary>Raised with the path of an image file the user holds in front of the camera.</summary>
        public static event System.Action<string> CameraImage;

        /// <summary>Holds an image file in front of the camera; false when no camera view is listening.</summary>
        public static bool ShowToCamera(string imageFile)
        {
            var handler = CameraImage;
            if (handler == null) return false;
            handler(imageFile);
            return true;
        }
    }
}
