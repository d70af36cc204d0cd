/*
 * Holds attachments in list order: Add keeps a MailAttachment as given, or treats a string as a
 * file path and loads it into a new MailAttachment; null or any other type throws.
 */
using System;
using System.Collections;

namespace MailMill{
	/// <summary>
	/// Summary description for Attachments.
	/// </summary>
	public class MailAttachments : ArrayList{
		internal MailAttachments(){}

		public override int Add(object value){
			if(value == null){
				throw new ArgumentNullException("value");
			}
			if(value.GetType() == typeof(MailAttachment)){
				return base.Add(value);
			}
			if(value.GetType() != typeof(string)){
				throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_ATTACHMENT_OBJECT"),"value");
			}
			MailAttachment a = new MailAttachment();
			a.Load((string)value);

			return base.Add(a);
		}
	}
}
