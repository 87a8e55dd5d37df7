/*
 * Renders an HTML string to an A4 PDF file through an off-screen WebView and the Android print
 * framework, and reports success or failure through a callback. ConvertString loads the HTML.
 * CustomWebViewClient waits for the page to finish, then asks the WebView's print adapter for a
 * layout. PdfLayoutResultCallback creates the target file and asks the adapter to write all pages,
 * and PdfWriteResultCallback reports the final result. The WebView and the caller's callback sit
 * in static fields, so one conversion is tracked at a time and a new call replaces the callback of
 * any unfinished one.
 */
using System;
using System.Text;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Views;
using Android.Print;
using Android.Graphics;
using System.Runtime;
using Android.App;
using System.IO;
using Android.Runtime;
using Android.Graphics.Pdf;
using Android.Net;
using Java.IO;
using static Android.Print.PrintAttributes;
using Object = Java.Lang.Object;
using Android.Views.InputMethods;
using System.Threading.Tasks;

namespace Dorveren.MobileX.Common.Droid
{
	public class HtmlToPdfConverter
	{
		#region Fields

		/// <summary>
		/// The static reference keeps the WebView alive until the conversion reports back, after
		/// which ClientCallBack clears it.
		/// </summary>
		private static WebView webpage;
		/// <summary>
		/// 210 mm / 25.4 × 300 ≈ 2480 px wide and 297 mm / 25.4 × 300 ≈ 3508 px high.
		/// </summary>
		public const int A4Height = 3508; //A4 210mmx297mm at 300dpi
		public const int A4Width = 2480; //A4 210mmx297mm at 300dpi
		public const int A4DPI = 300; //A4 210mmx297mm at 300dpi

		private static Action<bool> callBack;
		#endregion

		#region Convert methods
		public static void ConvertString(String htmlString, String pdfFilePath, Action<bool> cb)
		{
			callBack = cb;
			webpage = new WebView(Application.Context);
			webpage.Settings.JavaScriptEnabled = true;
			webpage.DrawingCacheEnabled = true;
			webpage.SetLayerType(LayerType.Software, null);

			// The view is never attached to a window, so it is given an explicit A4-sized layout
			// at 300 dpi.
			webpage.Layout(0, 0, A4Width, A4Height);

			webpage.LoadDataWithBaseURL(null, htmlString, "text/html", "UTF-8", null);
			// OnPageFinished on this client drives the rest of the conversion.
			webpage.SetWebViewClient(new CustomWebViewClient(pdfFilePath, new Action<bool>(ClientCallBack)));
		}

		private static void ClientCallBack(bool succes)
		{
			// Called with the final result from whichever step ends the conversion; afterwards the
			// WebView is released.
			callBack.Invoke(succes);
			webpage = null;
		}
		#endregion
		private class CustomWebViewClient : WebViewClient
		{
			private String _fileName;
			private Action<bool> _callBack;
			public CustomWebViewClient(String path, Action<bool> callBack)
			{
				_fileName = path;
				_callBack = callBack;
			}
			public override void OnPageFinished(WebView view, String url)
			{
				base.OnPageFinished(view, url);

				// WORKAROUND A4 not working in webview, but it works if the webview renders a portrait page.
				Task.Factory.StartNew(() =>
				{
					// Sleeps 300 ms off the main thread before printing, then returns to the main
					// thread, where WebView methods must be called.
					Java.Lang.Thread.Sleep(300);
					MainThreadHelper.InvokeOnMainThread(() =>
					{
						OnPageLoaded(view);
					});
				});
			}

			public override void OnLoadResource(WebView view, string url)
			{
				base.OnLoadResource(view, url);
			}


			public void OnPageLoaded(WebView view)
			{
				try
				{
					// Print-to-PDF through CreatePrintDocumentAdapter needs API 19; older versions
					// report failure at once.
					if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat) //print to pdf is supported  from version 19
					{
						PrintAttributes.Builder builder = new PrintAttributes.Builder();

						builder.SetMediaSize(PrintAttributes.MediaSize.IsoA4);
						builder.SetResolution(new PrintAttributes.Resolution("pdf", "pdf",
														A4DPI, A4DPI));
						builder.SetMinMargins(PrintAttributes.Margins.NoMargins);

						PrintAttributes printAttrs = builder.Build();

						PrintDocumentAdapter printAdapter = view.CreatePrintDocumentAdapter(_fileName);

						PdfLayoutResultCallback holder = new PdfLayoutResultCallback(_fileName, _callBack, printAdapter);

						// Calls the adapter's layout step directly, with no previous attributes,
						// cancellation signal or extras; the result arrives in holder.
						printAdapter.OnLayout(null, printAttrs, null, holder, null);

					}
					else
					{
						_callBack.Invoke(false);
					}
				}
				catch (Exception e)
				{
					Logger.Error(e);
					_callBack.Invoke(false);
				}
			}
		}
		/// <summary>
		/// Register gives the Java peer of this class the name
		/// android/print/PdfLayoutResultCallback.
		/// </summary>
		[Register("android/print/PdfLayoutResultCallback")]
		public class PdfLayoutResultCallback : PrintDocumentAdapter.LayoutResultCallback
		{
			#region Fields

			private String _fileName;
			private Action<bool> _callBack;
			private PrintDocumentAdapter _adapter;

			#endregion

			#region Constructor
			public unsafe PdfLayoutResultCallback(String path, Action<bool> callBack, PrintDocumentAdapter adapter)
				: base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
			{
				_fileName = path;
				_callBack = callBack;
				_adapter = adapter;

				// The base is given a zero handle, so the Java object is created here through its
				// no-argument constructor and bound to this instance.
				if (Handle == IntPtr.Zero)
				{
					var reference = JniPeerMembers.InstanceMethods.StartCreateInstance("()V", GetType(), null);
					SetHandle(reference.Handle, JniHandleOwnership.TransferLocalRef);
					JniPeerMembers.InstanceMethods.FinishCreateInstance("()V", this, null);
				}
			}

			#endregion

			#region Public Methods

			public override void OnLayoutFinished(PrintDocumentInfo info, bool changed)
			{
				try
				{
					// Any earlier file at the path is removed so the PDF starts from an empty
					// file.
					if (FileSystem.Current.FileExists(_fileName))
					{
						FileSystem.Current.DeleteFile(_fileName);
					}
					FileSystem.Current.CreateFile(_fileName);
					// The write step receives a read-write descriptor to the new file;
					// PdfWriteResultCallback reports how the write ended.
					ParcelFileDescriptor descriptor = ParcelFileDescriptor.Open(new Java.IO.File(_fileName),
								ParcelFileMode.ReadWrite);

					PdfWriteResultCallback pdfWriteResultCallback = new PdfWriteResultCallback(_fileName, _callBack);

					_adapter.OnWrite(new PageRange[] { PageRange.AllPages }, descriptor, new CancellationSignal(), pdfWriteResultCallback);
				}
				catch (Exception e)
				{
					Logger.Error(e);
					_callBack.Invoke(false);
				}
				base.OnLayoutFinished(info, changed);
			}

			public override void OnLayoutCancelled()
			{
				base.OnLayoutCancelled();
				_callBack.Invoke(false);
			}

			public override void OnLayoutFailed(Java.Lang.ICharSequence error)
			{
				base.OnLayoutFailed(error);
				_callBack.Invoke(false);
			}
			#endregion
		}
		[Register("android/print/PdfWriteResult")]
		public class PdfWriteResultCallback : PrintDocumentAdapter.WriteResultCallback
		{
			#region Fields

			private String _fileName;
			private Action<bool> _callBack;
			#endregion

			#region Constructor
			public unsafe PdfWriteResultCallback(String path, Action<bool> callBack)
				: base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
			{
				_fileName = path;
				_callBack = callBack;

				if (Handle == IntPtr.Zero)
				{
					var reference = JniPeerMembers.InstanceMethods.StartCreateInstance("()V", GetType(), null);
					SetHandle(reference.Handle, JniHandleOwnership.TransferLocalRef);
					JniPeerMembers.InstanceMethods.FinishCreateInstance("()V", this, null);
				}
			}

			#endregion

			#region Public Methods
			/// <summary>
			/// Only a finished write reports true; every other outcome along the chain reports
			/// false.
			/// </summary>
			public override void OnWriteFinished(PageRange[] pages)
			{
				base.OnWriteFinished(pages);
				_callBack.Invoke(true);
			}
			public override void OnWriteCancelled()
			{
				base.OnWriteCancelled();
				_callBack.Invoke(false);
			}
			public override void OnWriteFailed(Java.Lang.ICharSequence error)
			{
				base.OnWriteFailed(error);
				_callBack.Invoke(false);
			}
			#endregion
		}
		/// <summary>
		/// Encodes the text as UTF-16 bytes, converts them to UTF-8 bytes and decodes those with
		/// Encoding.Default, so the result matches the input only when the default encoding is
		/// UTF-8.
		/// </summary>
		public static String Utf16ToUtf8(String utf16String)
		{
			byte[] utf16Bytes = Encoding.Unicode.GetBytes(utf16String);
			byte[] utf8Bytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, utf16Bytes);
			return Encoding.Default.GetString(utf8Bytes);
		}
	}
}
