/*
 * Adapts C# code to Android listener interfaces: a dismissed dialog runs a stored delegate, and
 * touches get a fixed answer.
 */
using System;
using Android.Content;
using Android.Views;

namespace NorviTo.Droid.Helpers {

    public class OnDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener {
        readonly Action _action;

        public OnDismissListener(Action action) {
            _action = action;
        }

        public void OnDismiss(IDialogInterface dialog) {
            _action();
        }
    }

   internal class OnTouchListener : Java.Lang.Object, View.IOnTouchListener {
        private readonly bool _consumeTouch;

        public OnTouchListener(bool consumeTouch) {
            _consumeTouch = consumeTouch;
        }

        public bool OnTouch(View v, MotionEvent e) {
            // Returning true consumes every touch; false passes each one on.
            return _consumeTouch;
        }
    }
}
