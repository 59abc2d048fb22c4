/*
 * Carries the bytes of one received chunk to DataReceived event handlers.
 */
using System;

namespace JallaBex.Device.IO {
    public class DataReceivedEventArgs : EventArgs {
        public byte[] Data { get; private set; }

        public DataReceivedEventArgs(byte[] data) {
            Data = data;
        }
    }
}
