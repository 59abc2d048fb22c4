/*
 * Builds log4net loggers named after a type. The type name can be cut to its last N segments and
 * suffixed with key=value properties. NameConfiguration methods change the owning factory and
 * return it, so settings chain before CreateLogger. The final name gets the thread-context prefix,
 * when one is set, before LogManager resolves it.
 */
namespace log4net
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using log4net.Config;
	using log4net.Core;
	using log4net.Util;
	using JallaBex.Support;

	public class LogFactory
	{
		#region Constants

		/// <summary>
		/// Key looked up in log4net's ThreadContext.Properties. Only a string value is used as the
		/// prefix.
		/// </summary>
		public const string CONTEXT = "LoggerContext";

		#endregion

		#region Properties

		public NameConfiguration Name { get; }
		private Dictionary<string, string> NameProperties { get; }

		private int? TypePrecision { get; set; }

		#endregion

		#region Constructors

		private LogFactory()
		{
			this.Name = new NameConfiguration(this);
			this.NameProperties = new Dictionary<string, string>();
			this.TypePrecision = null;
		}

		#endregion

		#region Methods

		public static LogFactory Create()
		{
			return new LogFactory();
		}

		public static LogFactory CreateDefault()
		{
			// Keeps only the last name segment, so "A.B.Widget" becomes "Widget".
			return LogFactory.Create().Name.WithTypePrecision(1);
		}

		public static ILog GetLogger(string name)
		{
			if (ThreadContext.Properties[CONTEXT] is string context)
			{
				// With context "Svc", the name "Widget" becomes "Svc.Widget".
				name = context + "." + name;
			}

			return LogManager.GetLogger(name);
		}

		public static ILog GetLogger(Type type)
		{
			// Builds a fresh default factory on every call, so no name properties are added.
			return LogFactory.CreateDefault().CreateLogger(type);
		}

		public ILog CreateLogger(Type type)
		{
			// Get full name, including namespace.

			var name = type.FullName;

			// Reduce by precision.

			if (this.TypePrecision != null)
			{
				var components = name.Split('.');

				// With precision 2, "A.B.C" skips one segment and gives "B.C". A precision above
				// the segment count keeps the whole name.
				name = String.Join(".", components.Skip(Math.Max(0, components.Length - this.TypePrecision.Value)));
			}

			// Add name properties.

			if (this.NameProperties.Any())
			{
				// For example, "Widget" with the property id=7 becomes "Widget[id=7]".
				name = name + "[" + String.Join(", ", DictionaryExtensions.Select(this.NameProperties, (key, value) => key + "=" + value)) + "]";
			}

			return (LogFactory.GetLogger(name));
		}

		#endregion

		#region Types

		public class NameConfiguration
		{
			#region Fields

			private readonly LogFactory factory;

			#endregion

			#region Constructors

			public NameConfiguration(LogFactory factory)
			{
				this.factory = factory;
			}

			#endregion

			#region Methods

			public LogFactory AddProperty(string key, string value)
			{
				// Dictionary.Add throws ArgumentException when the key has already been added.
				this.factory.NameProperties.Add(key, value);

				return (this.factory);
			}

			public LogFactory WithTypePrecision(int precision)
			{
				this.factory.TypePrecision = precision;

				return (this.factory);
			}

			#endregion
		}

		#endregion
	}
}
