/*
 * Describes the reply choices for a message. MessageReplyOptions wraps a list of options, and each
 * option holds its label text, an OptionType, a default flag, an optional PostProcess action and a
 * stored PostProcessParameter.
 */
using System;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common
{
	public class MessageReplyOptions
	{
		/// <summary>
		/// Returns the list created once per instance, so callers change its contents through this
		/// property rather than replacing it.
		/// </summary>
		public System.Collections.Generic.List<MessageReplyOption> Options { get { return options; } }
		private readonly System.Collections.Generic.List<MessageReplyOption> options = new System.Collections.Generic.List<MessageReplyOption>();
	}

	public class MessageReplyOption
	{
		public MessageReplyOption(string text, OptionType optionType, Action<object> postProcess = null, object postProcessParameter = null, bool isDefaultOption = false)
		{
			this.Text             = text;
			this.OptionType       = optionType;
			this.IsDefaultOption  = isDefaultOption;
			this.PostProcess      = postProcess;
			this.PostProcessParameter = postProcessParameter;
		}

		public string Text { get; set; }

		public OptionType OptionType { get; set; }

		public bool IsDefaultOption { get; set; }

		public Action<object> PostProcess { get; set; }

		public object PostProcessParameter { get; set; }
	}
}
