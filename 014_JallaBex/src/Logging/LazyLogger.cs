/*
 * Defers creating a log4net logger until it is first needed, then forwards every logging call to
 * it. The constructor only stores the factory inside a Lazy<ILog>. The first read of any
 * Is...Enabled flag or of Logger runs the factory, and every later call reuses that same instance.
 * Every Debug, Info, Warn, Error and Fatal method ends in ILogger.Log on the wrapped logger's
 * underlying ILogger, passing this object's runtime type, the level, the message and an optional
 * exception.
 */
namespace JallaBex.Logging
{
   using System;
   using System.Globalization;
   using log4net;
   using log4net.Core;
   using log4net.Util;

   public class LazyLogger : ILog, ILoggerWrapper
   {
      /// <summary>
      /// Built with the Lazy&lt;T&gt;(Func&lt;T&gt;) constructor, so it uses
      /// ExecutionAndPublication mode: the factory runs at most once even when several threads log
      /// at the same time, and if the factory throws, that exception is cached and rethrown on
      /// every later access.
      /// </summary>
      private readonly Lazy<ILog> lazy;

      /// <summary>
      /// The factory is not called here, so whatever work it does, such as looking up a logger,
      /// waits until the first flag read or log call.
      /// </summary>
      public LazyLogger( Func<ILog> factory )
      {
         this.lazy = new Lazy<ILog>( factory );
      }

      /// <summary>
      /// Each flag reads lazy.Value, so merely checking a level runs the factory; the answer comes
      /// straight from the wrapped ILog.
      /// </summary>
      public bool IsDebugEnabled => lazy.Value.IsDebugEnabled;

      public bool IsErrorEnabled => lazy.Value.IsErrorEnabled;

      public bool IsFatalEnabled => lazy.Value.IsFatalEnabled;

      public bool IsInfoEnabled => lazy.Value.IsInfoEnabled;

      public bool IsWarnEnabled => lazy.Value.IsWarnEnabled;

      /// <summary>
      /// The ILog the factory returns must also implement ILoggerWrapper; if it does not, this cast
      /// throws InvalidCastException on every logging call.
      /// </summary>
      public ILogger Logger => ( (ILoggerWrapper)lazy.Value ).Logger;

      /// <summary>
      /// Unlike the Format methods, the plain message methods do not test IsDebugEnabled first and
      /// leave the level decision to ILogger.Log. GetType() gives log4net the boundary type it uses
      /// to find the caller's location in the stack, skipping frames inside this wrapper.
      /// </summary>
      public void Debug( object message )
      {
         this.Logger.Log( GetType( ), Level.Debug, message, null );
      }

      public void Debug( object message, Exception exception )
      {
         this.Logger.Log( GetType( ), Level.Debug, message, exception );
      }

      /// <summary>
      /// Testing IsDebugEnabled first skips building the SystemStringFormat when debug is off.
      /// Overloads without a provider format with InvariantCulture, so DebugFormat("{0}", 1.5)
      /// writes 1.5 even under a culture whose decimal separator is a comma.
      /// </summary>
      public void DebugFormat( string format, object arg0 )
      {
         if( this.IsDebugEnabled )
         {
            this.Logger.Log( GetType( ), Level.Debug, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0 ), null );
         }
      }

      public void DebugFormat( string format, params object[] args )
      {
         if( this.IsDebugEnabled )
         {
            this.Logger.Log( GetType( ), Level.Debug, new SystemStringFormat( CultureInfo.InvariantCulture, format, args ), null );
         }
      }

      /// <summary>
      /// This is the only Debug overload that uses the caller's IFormatProvider instead of the
      /// invariant culture; each other level has the same split.
      /// </summary>
      public void DebugFormat( IFormatProvider provider, string format, params object[] args )
      {
         if( this.IsDebugEnabled )
         {
            this.Logger.Log( GetType( ), Level.Debug, new SystemStringFormat( provider, format, args ), null );
         }
      }

      public void DebugFormat( string format, object arg0, object arg1 )
      {
         if( this.IsDebugEnabled )
         {
            this.Logger.Log( GetType( ), Level.Debug, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1 ), null );
         }
      }

      public void DebugFormat( string format, object arg0, object arg1, object arg2 )
      {
         if( this.IsDebugEnabled )
         {
            this.Logger.Log( GetType( ), Level.Debug, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1, arg2 ), null );
         }
      }

      /// <summary>
      /// The Error group mirrors the Debug group line for line, differing only in Level.Error and
      /// the IsErrorEnabled test. A change to one level's methods has to be repeated in the other
      /// four groups to keep them consistent.
      /// </summary>
      public void Error( object message )
      {
         this.Logger.Log( GetType( ), Level.Error, message, null );
      }

      public void Error( object message, Exception exception )
      {
         this.Logger.Log( GetType( ), Level.Error, message, exception );
      }

      public void ErrorFormat( string format, object arg0 )
      {
         if( this.IsErrorEnabled )
         {
            this.Logger.Log( GetType( ), Level.Error, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0 ), null );
         }
      }

      public void ErrorFormat( string format, params object[] args )
      {
         if( this.IsErrorEnabled )
         {
            this.Logger.Log( GetType( ), Level.Error, new SystemStringFormat( CultureInfo.InvariantCulture, format, args ), null );
         }
      }

      public void ErrorFormat( IFormatProvider provider, string format, params object[] args )
      {
         if( this.IsErrorEnabled )
         {
            this.Logger.Log( GetType( ), Level.Error, new SystemStringFormat( provider, format, args ), null );
         }
      }

      public void ErrorFormat( string format, object arg0, object arg1 )
      {
         if( this.IsErrorEnabled )
         {
            this.Logger.Log( GetType( ), Level.Error, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1 ), null );
         }
      }

      public void ErrorFormat( string format, object arg0, object arg1, object arg2 )
      {
         if( this.IsErrorEnabled )
         {
            this.Logger.Log( GetType( ), Level.Error, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1, arg2 ), null );
         }
      }

      /// <summary>
      /// Level.Fatal ranks above Level.Error in log4net's ordering, so it stays enabled at any
      /// threshold that lets Error through.
      /// </summary>
      public void Fatal( object message )
      {
         this.Logger.Log( GetType( ), Level.Fatal, message, null );
      }

      public void Fatal( object message, Exception exception )
      {
         this.Logger.Log( GetType( ), Level.Fatal, message, exception );
      }

      public void FatalFormat( string format, object arg0 )
      {
         if( this.IsFatalEnabled )
         {
            this.Logger.Log( GetType( ), Level.Fatal, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0 ), null );
         }
      }

      public void FatalFormat( string format, params object[] args )
      {
         if( this.IsFatalEnabled )
         {
            this.Logger.Log( GetType( ), Level.Fatal, new SystemStringFormat( CultureInfo.InvariantCulture, format, args ), null );
         }
      }

      public void FatalFormat( IFormatProvider provider, string format, params object[] args )
      {
         if( this.IsFatalEnabled )
         {
            this.Logger.Log( GetType( ), Level.Fatal, new SystemStringFormat( provider, format, args ), null );
         }
      }

      public void FatalFormat( string format, object arg0, object arg1 )
      {
         if( this.IsFatalEnabled )
         {
            this.Logger.Log( GetType( ), Level.Fatal, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1 ), null );
         }
      }

      public void FatalFormat( string format, object arg0, object arg1, object arg2 )
      {
         if( this.IsFatalEnabled )
         {
            this.Logger.Log( GetType( ), Level.Fatal, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1, arg2 ), null );
         }
      }

      /// <summary>
      /// Like the other plain methods, Info reaches ILogger.Log even when Info is disabled, which
      /// still forces the factory to run.
      /// </summary>
      public void Info( object message )
      {
         this.Logger.Log( GetType( ), Level.Info, message, null );
      }

      public void Info( object message, Exception exception )
      {
         this.Logger.Log( GetType( ), Level.Info, message, exception );
      }

      public void InfoFormat( string format, object arg0 )
      {
         if( this.IsInfoEnabled )
         {
            this.Logger.Log( GetType( ), Level.Info, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0 ), null );
         }
      }

      public void InfoFormat( string format, params object[] args )
      {
         if( this.IsInfoEnabled )
         {
            this.Logger.Log( GetType( ), Level.Info, new SystemStringFormat( CultureInfo.InvariantCulture, format, args ), null );
         }
      }

      public void InfoFormat( IFormatProvider provider, string format, params object[] args )
      {
         if( this.IsInfoEnabled )
         {
            this.Logger.Log( GetType( ), Level.Info, new SystemStringFormat( provider, format, args ), null );
         }
      }

      public void InfoFormat( string format, object arg0, object arg1 )
      {
         if( this.IsInfoEnabled )
         {
            this.Logger.Log( GetType( ), Level.Info, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1 ), null );
         }
      }

      public void InfoFormat( string format, object arg0, object arg1, object arg2 )
      {
         if( this.IsInfoEnabled )
         {
            this.Logger.Log( GetType( ), Level.Info, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1, arg2 ), null );
         }
      }

      /// <summary>
      /// The message stays an object all the way to log4net, which renders it only if the event is
      /// actually logged.
      /// </summary>
      public void Warn( object message )
      {
         this.Logger.Log( GetType( ), Level.Warn, message, null );
      }

      public void Warn( object message, Exception exception )
      {
         this.Logger.Log( GetType( ), Level.Warn, message, exception );
      }

      public void WarnFormat( string format, object arg0 )
      {
         if( this.IsWarnEnabled )
         {
            this.Logger.Log( GetType( ), Level.Warn, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0 ), null );
         }
      }

      public void WarnFormat( string format, params object[] args )
      {
         if( this.IsWarnEnabled )
         {
            this.Logger.Log( GetType( ), Level.Warn, new SystemStringFormat( CultureInfo.InvariantCulture, format, args ), null );
         }
      }

      public void WarnFormat( IFormatProvider provider, string format, params object[] args )
      {
         if( this.IsWarnEnabled )
         {
            this.Logger.Log( GetType( ), Level.Warn, new SystemStringFormat( provider, format, args ), null );
         }
      }

      public void WarnFormat( string format, object arg0, object arg1 )
      {
         if( this.IsWarnEnabled )
         {
            this.Logger.Log( GetType( ), Level.Warn, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1 ), null );
         }
      }

      /// <summary>
      /// A fixed three-argument overload avoids allocating the params array; the params overload
      /// above covers four or more arguments.
      /// </summary>
      public void WarnFormat( string format, object arg0, object arg1, object arg2 )
      {
         if( this.IsWarnEnabled )
         {
            this.Logger.Log( GetType( ), Level.Warn, new SystemStringFormat( CultureInfo.InvariantCulture, format, arg0, arg1, arg2 ), null );
         }
      }
   }
}
