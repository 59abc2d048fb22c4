/*
 * Waits on a handle for a JSON response and returns it, or throws an Exception carrying its
 * ResultText when Successful is false. The second overload passes a timeout to WaitForResult.
 */
using JallaBex.Support;
using System;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    public static class ResultWaitHandleExtensions
    {
        public static T WaitForSuccess<T>(this ResultWaitHandle<T> handle) where T : BaseResponse
        {
            var result = handle.WaitForResult();
            if (!result.Successful)
            {
                throw new Exception(result.ResultText);
            }

            return result;
        }

        public static T WaitForSuccess<T>(this ResultWaitHandle<T> handle, int timeout) where T : BaseResponse
        {
            var result = handle.WaitForResult(timeout);
            if (!result.Successful)
            {
                throw new Exception(result.ResultText);
            }

            return result;
        }
    }
}
