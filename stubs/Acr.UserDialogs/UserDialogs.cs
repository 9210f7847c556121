// Stand-in for Acr.UserDialogs: action sheets shown as prompts of the stand-in device; the chosen
// option's action runs on the main loop.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.StandIn;

namespace Acr.UserDialogs
{
    public sealed class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action = null)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public Action Action { get; }
    }

    public sealed class ActionSheetConfig
    {
        public string Title { get; set; }
        public IList<ActionSheetOption> Options { get; set; } = new List<ActionSheetOption>();
        public ActionSheetOption Cancel { get; set; }
    }

    public sealed class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        public static void Init(Activity activity)
        {
        }

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            var options = config.Options.Concat(config.Cancel == null ? new ActionSheetOption[0] : new[] { config.Cancel }).ToList();
            DeviceScreen.ShowPromptAsync(config.Title, null, options.Select(o => o.Text).ToArray()).ContinueWith(answer =>
            {
                var chosen = options.FirstOrDefault(o => o.Text == answer.Result) ?? config.Cancel;
                if (chosen?.Action != null) MainLoop.Post(chosen.Action);
            });
            // Returns null, unlike Acr.UserDialogs, whose ActionSheet returns an IDisposable that
            // dismisses the sheet.
            return null;
        }
    }
}
