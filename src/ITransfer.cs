/*
 * Public contract for one transfer job: callers subscribe to progress, finish and error events,
 * keep their own object in UserContext, start it with either an object or nested string lists,
 * cancel it and dispose it.
 */
using System;
using System.Collections.Generic;

namespace TransferXENAXData
{
    public delegate void XenaxDataEventHandler(ITransfer transfer);

    public delegate void XenaxDataErrorHandler(ITransfer transfer,TransferXENAXError error);

    public delegate void XenaxDataProgressHandler(ITransfer transfer, TransferXENAXProgress progress);

    public interface ITransfer : IDisposable
    {
		event XenaxDataProgressHandler OnProgress;
        event XenaxDataEventHandler OnFinished;
        event XenaxDataErrorHandler OnError;
        object UserContext { get; set; }
        void Start (object data);
		void Start (List<List<string>> data);
        void Cancel ();
    }
}
