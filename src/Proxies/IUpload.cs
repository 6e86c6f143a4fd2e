namespace ZigbeeIoLib.Proxies
{
    using System;

    /// <summary>
    /// Interface to the upload service in the device.
    /// This service is only available on specific products. It contains functionality to
    /// erase the device and reload firmware.
    /// </summary>
    internal interface IUpload
    {
        /// <summary>
        /// Gets the version number of the upload module. (Version X.Y . Upload module Z).
        /// </summary>
        /// <param name="callback">event handler to call when the reponse is ready.</param>
        void GetVersionNumber(EventHandler<StringEventArgs> callback);

        /// <summary>
        /// Resets the device to the factory new setting and erases all the data in the device.
        /// </summary>
        /// <param name="callback">event handler to call when the reponse is ready.</param>
        void ResetToFactoryNew(EventHandler<StringEventArgs> callback);
    }
}
