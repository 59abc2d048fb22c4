/*
 * Waits on a handle for a G7 response and returns it, or throws when State is not 0 with a message
 * such as "Response state: 1". The second overload passes a timeout to WaitForResult.
 */
using JallaBex.Support;
using System;

namespace JallaBex.Device.IO.Pelnorex.G7 {
  public static class ResultWaitHandleExtensions {
    public static T WaitForSuccess<T>(this ResultWaitHandle<T> handle) where T : BaseResponse {
      var result = handle.WaitForResult();
      if (!result.Successful) { throw new Exception("Response state: " + result.Status); }
      return result;
    }

    public static T WaitForSuccess<T>(this ResultWaitHandle<T> handle, int timeout) where T : BaseResponse {
      var result = handle.WaitForResult(timeout);
      if (!result.Successful) {
        throw new Exception("Response state: " + result.Status);
      }

      return result;
    }
  }
}
