/*
 * Runs two request and reply exchanges with the dongle's Upload component, reading a version
 * string and resetting to factory new. Each result goes to the caller's callback as
 * StringEventArgs. Each request increments the shared SequenceNr, subscribes a parser and a
 * handler for the reply type, sends the request and starts a timer. If no reply arrives before the
 * timer expires, the timer unsubscribes the handler and reports ERR_TIMEOUT. A version reply is
 * passed on at once, while a reset reply starts a further 3000 wait before its result is reported.
 */
using System;
using ZigbeeIoLib.DongleCommandHandler;
using ZigbeeIoLib.Actions;

namespace ZigbeeIoLib.Proxies
{
    class UploadProxy : ProxyBase, IUpload
    {
        public delegate void GetVersionNumberDelegate(Error error);
        public delegate void MessageReceived(object o);

        private const int GetVersionNumberTimeout = 200;
        private const int InitiateResetTimeout = 1000;

        private EventHandler<StringEventArgs> versionNumberCallback;
        private EventHandler<StringEventArgs> resetFactoryNewCallback;
        /// <summary>
        /// Error from the reset reply, kept until WaitForDongleReadyTimerExpired reports it.
        /// </summary>
        private Error resetToFactoryNewErrorResult;

        public UploadProxy(IDongleCmdHandler dongleCmdHandler, IActionRunner actionRunner)
            : base(dongleCmdHandler, actionRunner, "Upload")
        {
        }

        public void GetVersionNumber(EventHandler<StringEventArgs> callback)
        {
            ++SequenceNr;
            // The subscription is made before sending so that a quick reply is not missed.
            DongleCmdHandler.DoSubscribe(GetVersionNumberMessage.Type, GetVersionNumberMessage.Parse, GetVersionNumberCallback);
            this.versionNumberCallback = callback;
            // When SendRequest returns false, the reply timer starts; when it returns true, the
            // subscription is removed and ERR_FAILED is reported at once with an empty string.
            if (!DongleCmdHandler.SendRequest(GetVersionNumberMessage.SendMessage(SequenceNr), GetVersionNumberTimeout))
            {
                Timer.Start(GetVersionNumberTimerExpired, GetVersionNumberTimeout);
            }
            else
            {
                DongleCmdHandler.UnSubscribe(GetVersionNumberMessage.Type, GetVersionNumberCallback);
                SendVersionNumberCallback(new StringEventArgs(string.Empty, Error.ERR_FAILED));
            }
        }

        public void ResetToFactoryNew(EventHandler<StringEventArgs> callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(ResetFactoryNewMessage.Type, ResetFactoryNewMessage.Parse, ResetToFactoryNewCallback);
            this.resetFactoryNewCallback = callback;
            if (!DongleCmdHandler.SendRequest(ResetFactoryNewMessage.SendMessage(SequenceNr), GetVersionNumberTimeout))
            {
                Timer.Start(ResetToFactoryNewTimerExpired, InitiateResetTimeout);
            }
            else
            {
                DongleCmdHandler.UnSubscribe(ResetFactoryNewMessage.Type, ResetToFactoryNewCallback);
                SendResetToFactoryNewCallback(new StringEventArgs(string.Empty, Error.ERR_FAILED));
            }
        }

        private void SendResetToFactoryNewCallback(StringEventArgs args)
        {
            if (resetFactoryNewCallback != null)
            {
                // Stops the reset timer before calling the handler so that a pending expiry does
                // not report a second result.
                Timer.Stop(ResetToFactoryNewTimerExpired);
                EventHandler<StringEventArgs> resetFactoryNewCallback = this.resetFactoryNewCallback;
                resetFactoryNewCallback(this, args);
            }
        }

        private void SendVersionNumberCallback(StringEventArgs args)
        {
            if (versionNumberCallback != null)
            {
                EventHandler<StringEventArgs> versionNumberCallback = this.versionNumberCallback;
                // Cleared before the call, so each stored handler receives at most one result.
                this.versionNumberCallback = null;
                versionNumberCallback(this, args);
            }
        }

        private void GetVersionNumberTimerExpired()
        {
            DongleCmdHandler.UnSubscribe(GetVersionNumberMessage.Type, GetVersionNumberCallback);
            SendVersionNumberCallback(new StringEventArgs(string.Empty, Error.ERR_TIMEOUT));
        }

        private void ResetToFactoryNewTimerExpired()
        {
            DongleCmdHandler.UnSubscribe(ResetFactoryNewMessage.Type, ResetToFactoryNewCallback);
            SendResetToFactoryNewCallback(new StringEventArgs(string.Empty, Error.ERR_TIMEOUT));
        }

        private void ResetToFactoryNewCallback(DeviceMessage message)
        {
            // Messages of any other type are ignored.
            if (message is ResetFactoryNewMessage)
            {
                var o = (ResetFactoryNewMessage)message;
                DongleCmdHandler.UnSubscribe(ResetFactoryNewMessage.Type, ResetToFactoryNewCallback);
                Timer.Stop(ResetToFactoryNewTimerExpired);
                // The result is not reported yet: the reply's error is saved and reported when
                // this 3000 timer expires.
                Timer.Start(WaitForDongleReadyTimerExpired, 3000);

                resetToFactoryNewErrorResult = o.ErrorResult;
            }
        }

        private void WaitForDongleReadyTimerExpired()
        {
            // The error's name is used as the text, so a successful reset reports the string
            // "ERR_OK" together with Error.ERR_OK.
            SendResetToFactoryNewCallback(new StringEventArgs(resetToFactoryNewErrorResult.ToString(), resetToFactoryNewErrorResult));
        }

        private void GetVersionNumberCallback(DeviceMessage message)
        {
            if (message is GetVersionNumberMessage)
            {
                var o = (GetVersionNumberMessage)message;
                Timer.Stop(GetVersionNumberTimerExpired);
                DongleCmdHandler.UnSubscribe(GetVersionNumberMessage.Type, GetVersionNumberCallback);
                // Passes on the version text and the error code that the reply message parsed.
                SendVersionNumberCallback(new StringEventArgs(o.Version, o.ErrorResult));
            }
        }        
    }
}
