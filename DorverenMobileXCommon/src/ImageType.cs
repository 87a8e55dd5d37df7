/*
 * Holds four Uri properties that all start as the same path plus file name Uri, and raises a
 * change notification through NotificationClass whenever a setter stores a different value.
 */
using System;
using System.Diagnostics;

#pragma warning disable CA2225 // Operator overloads have named alternates


namespace Dorveren.MobileX.Common
{
	public class ImageType : NotificationClass
	{
		#region Construct

		public ImageType(string path, string fileName)
		{
			// Path and file name are joined with no separator, so path must end with one; a string
			// that is not an absolute URI makes the Uri constructor throw.
			Image = new Uri(path + fileName);
			SmallImage = Image;
			LargeImage = Image;
			CustomImage = Image;
		}

		#endregion

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Uri _Image;

		public Uri Image
		{
			get { return _Image; }
			set
			{
				// Setting null always stores and notifies, even when the field is already null; an
				// equal Uri is ignored without notification.
				if (null == value || !value.Equals(_Image))
				{
					_Image = value;
					RaisePropertyChanged("Image");
				}
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Uri _SmallImage;

		public Uri SmallImage
		{
			get { return _SmallImage; }
			set
			{
				if (null == value || !value.Equals(_SmallImage))
				{
					_SmallImage = value;
					RaisePropertyChanged("SmallImage");
				}
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Uri _LargeImage;

		public Uri LargeImage
		{
			get { return _LargeImage; }
			set
			{
				if (null == value || !value.Equals(_LargeImage))
				{
					_LargeImage = value;
					RaisePropertyChanged("LargeImage");
				}
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Uri _CustomImage;

		public Uri CustomImage
		{
			get { return _CustomImage; }
			set
			{
				if (null == value || !value.Equals(_CustomImage))
				{
					_CustomImage = value;
					RaisePropertyChanged("CustomImage");
				}
			}
		}
	}
}
