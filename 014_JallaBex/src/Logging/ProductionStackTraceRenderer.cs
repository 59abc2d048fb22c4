/*
 * Renders an object for log4net as the exception report text from ProductionStackTrace; the cast
 * throws if the object is not an Exception.
 */
using log4net.ObjectRenderer;
using JallaBex.Support;
using System;
using System.IO;

namespace JallaBex.Logging {
	public class ProductionStackTraceRenderer : IObjectRenderer {
		public void RenderObject(RendererMap rendererMap, object obj, TextWriter writer) {
			writer.Write(ProductionStackTrace.GetExceptionReport((Exception)obj));
		}
	}
}
