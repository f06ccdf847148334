/*
 * Wraps an S3 get-object response loaded by reflection, exposing its content length and stream and
 * forwarding disposal. Init must run once before any instance is used, since it fills the static
 * handles every accessor and Dispose reads.
 */
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;

namespace Amazon.S3.Model
{
	class GetObjectResponse : IDisposable
	{
		private bool _Disposed;

		private static MethodInfo _MtdDispose;

		private static PropertyInfo _PropResponseStream;
		private static PropertyInfo _PropContentLength;

		public static Type TheType { get; private set; }

		public object TheObject { get; private set; }

		public static void Init()
		{
			TheType = Assemblies.S3Dll.GetType("Amazon.S3.Model.GetObjectResponse");
			_PropResponseStream = TheType.GetProperty("ResponseStream");
			_PropContentLength = TheType.GetProperty("ContentLength");

			_MtdDispose = TheType.GetMethod("Dispose");
		}

		public GetObjectResponse(object theObject)
		{
			TheObject = theObject;
		}

		/// <summary>
		/// The unboxing cast only succeeds if the property's value is exactly Int64.
		/// </summary>
		public Int64 ContentLength { get { return (Int64)_PropContentLength.GetValue(TheObject); } }
		public Stream ResponseStream { get { return (Stream)_PropResponseStream.GetValue(TheObject); } }

		~GetObjectResponse()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_Disposed)
			{
				// The finalizer path skips the wrapped object, which may already be finalized.
				if (disposing)
				{
					_MtdDispose.Invoke(TheObject, null);
				}

				// Later calls do nothing.
				_Disposed = true;
			}
		}
	}
}
