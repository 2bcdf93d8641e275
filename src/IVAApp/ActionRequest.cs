/*
 * Carries the data for a choice prompt: a title, cancel, destructive and extra button labels, plus
 * a callback passed to the MVVM Light base that receives a string result; the base notification
 * text is null.
 */
using System;
using GalaSoft.MvvmLight.Messaging;

namespace IVAApp
{
    public class ActionRequest : NotificationMessageAction<string>
    {
        public ActionRequest(string title, string cancel, string destruction, string[] buttons, Action<string> callback)
            : base(null, callback)
        {
            Title = title;
            Cancel = cancel;
            Destruction = destruction;
            Buttons = buttons;
        }

        public string Title { get; private set; }
        public string Cancel { get; private set; }
        public string Destruction { get; private set; }
        public string[] Buttons { get; private set; }
    }
}
