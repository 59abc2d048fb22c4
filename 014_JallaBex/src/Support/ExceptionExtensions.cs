/*
 * Rethrows, unwraps and formats exceptions, and writes crash reports to disk.
 * GetStackTraceAsString prints the top exception, then chooses by runtime type what follows: the
 * flattened aggregate members, the loader exceptions of a failed type load, the detail inside a
 * WCF fault, or the chain of inner exceptions. Each of these branches uses HandleInnerExceptions
 * for nested causes. WriteCrashReport serializes a CrashReport into memory and copies it to a new
 * GUID-named .log file under CrashReport.Location. It logs any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using JallaBex.Exceptions;
using log4net;

namespace JallaBex.Support
{
    public static class ExceptionExtensions
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ExceptionExtensions));

        /// <summary>
        /// ExceptionDispatchInfo rethrows with the original stack trace kept. The return type lets
        /// callers write throw ex.Rethrow(), so the compiler sees that path end.
        /// </summary>
        public static Exception Rethrow(this Exception exception)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();

            // ReSharper disable once HeuristicUnreachableCode
            return exception;
        }

        /// <summary>
        /// Flatten merges nested AggregateExceptions. If exactly one inner exception remains it is
        /// returned on its own; otherwise the aggregate itself is returned.
        /// </summary>
        public static Exception Unwrap(this AggregateException aggregateException)
        {
            var exceptions = aggregateException.Flatten().InnerExceptions;
            if(exceptions.Count == 1)
                return exceptions.Single();

            return aggregateException;
        }

        public static string GetStackTraceAsString(this Exception ex)
        {
            var builder = new StringBuilder();
            builder.Append(ex.GetType() + ": ");
            builder.AppendLine(string.IsNullOrEmpty(ex.Message) ? "No reason" : ex.Message);
            builder.AppendLine(string.IsNullOrEmpty(ex.StackTrace) ? "  at unknown location" : ex.StackTrace);
            switch(ex)
            {
                case AggregateException e:
                    HandleAggregateException(e, builder);
                    break;
                case ReflectionTypeLoadException e:
                    HandleTypeLoadException(e, builder);
                    break;
                case FaultException e:
                    HandleFaultException(e, builder);
                    break;
                default:
                    HandleInnerExceptions(ex.InnerException, builder);
                    break;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Stops at the first cause that has no stack trace, so causes nested below it are not
        /// printed.
        /// </summary>
        private static void HandleInnerExceptions(Exception ex, StringBuilder builder)
        {
            if(ex == null || string.IsNullOrEmpty(ex.StackTrace)) return;

            builder.AppendLine("Caused by: " + ex.GetType() + ": " + ex.Message);
            builder.AppendLine(ex.StackTrace);

            HandleInnerExceptions(ex.InnerException, builder);
        }

        /// <summary>
        /// Walks the ExceptionDetail chain of a WCF fault the same way.
        /// </summary>
        private static void HandleInnerExceptions(System.ServiceModel.ExceptionDetail detail, StringBuilder builder)
        {
            if(detail == null || string.IsNullOrEmpty(detail.StackTrace)) return;

            builder.AppendLine("Caused by: " + detail.Type + ": " + detail.Message);
            builder.AppendLine(detail.StackTrace);

            HandleInnerExceptions(detail.InnerException, builder);
        }

        private static void HandleAggregateException(AggregateException ex, StringBuilder builder)
        {
            var exceptions = ex.Flatten().InnerExceptions;
            for(var i = 0; i < exceptions.Count; i++)
            {
                builder.AppendLine();

                var e = exceptions[i];
                builder.AppendLine("Aggregated Exception [" + i + "]: " + e.GetType() + ": " + e.Message);
                builder.AppendLine(string.IsNullOrEmpty(e.StackTrace) ? "  at unknown location" : e.StackTrace);

                HandleInnerExceptions(e.InnerException, builder);
            }
        }

        private static void HandleFaultException(FaultException ex, StringBuilder builder)
        {
            // A detail element named ExceptionDetail is read as typed data. Any other detail is
            // reported by its element name plus the inner XML found once ReadUntil reaches an
            // element named StackTraceString.
            var fault = ex.CreateMessageFault();
            if(!fault.HasDetail) return;

            var body = fault.GetReaderAtDetailContents();

            builder.AppendLine();
            if(body.Name == "ExceptionDetail")
            {
                var detail = fault.GetDetail<System.ServiceModel.ExceptionDetail>();
                builder.AppendLine("Fault Details: " + detail.Type + ": " + detail.Message);
                builder.AppendLine(string.IsNullOrEmpty(detail.StackTrace) ? "  at unknown location" : detail.StackTrace);

                HandleInnerExceptions(detail.InnerException, builder);
            }
            else
            {
                builder.AppendLine("Fault Details: " + body.Name);
                builder.AppendLine(body.ReadUntil(r => r.Name == "StackTraceString") ? body.ReadInnerXml() : "  at unknown location");
            }
        }

        private static void HandleTypeLoadException(ReflectionTypeLoadException ex, StringBuilder builder)
        {
            var exceptions = ex.LoaderExceptions;
            for(var i = 0; i < exceptions.Length; i++)
            {
                builder.AppendLine();

                var e = exceptions[i];
                builder.AppendLine("Loader Exception [" + i + "]: " + e.GetType() + ": " + e.Message);
                builder.AppendLine(string.IsNullOrEmpty(e.StackTrace) ? "  at unknown location" : e.StackTrace);

                HandleInnerExceptions(e.InnerException, builder);
            }
        }

        public static void WriteCrashReport(this Exception exception)
        {
            try
            {
                var report = new CrashReport(exception);
                var guid = Guid.NewGuid();

                // Serializing into memory first means a failure in Serialize creates no file. The
                // stream is rewound before it is copied.
                using(var memoryStream = new MemoryStream())
                {
                    report.Serialize(memoryStream);

                    memoryStream.Seek(0, SeekOrigin.Begin);
                    WriteCrashReport(memoryStream, guid + ".log");
                }
            }
            catch(Exception e)
            {
                logger.Error("Error creating error report!", e);
            }
        }

        private static void WriteCrashReport(Stream inputStream, string fileName)
        {
            // File.Create would overwrite an existing file, but the GUID name gives each report a
            // fresh file.
            if(!Directory.Exists(CrashReport.Location)) Directory.CreateDirectory(CrashReport.Location);

            using(var file = File.Create(PathUtils.Combine(CrashReport.Location, fileName)))
            {
                inputStream.CopyTo(file);
            }
        }
    }
}
