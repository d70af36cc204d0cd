/*
 * Stores mail headers as an ordered list of DictionaryEntry items with string keys, so one name
 * may appear more than once. The Add overloads and AddRange pass each value through
 * ValidateHeaderValue before storing it. The string indexer matches names ignoring case: the
 * getter returns the first match, while the setter walks from the end, removing every match for
 * null, updating the last match otherwise, or appending when none exists.
 */
using System;
using System.Collections;

namespace MailMill{
	/// <summary>
	/// Summary description for MailHeaders.
	/// </summary>
	public sealed class MailHeaders: ArrayList{
		
		internal MailHeaders(){}

		private void ValidateHeaderValue(string header, object value){
			
			if(header == null){
				throw new ArgumentNullException("header");
			}
			if(header.Length == 0){
				throw new ArgumentException(Resource.GetString("IDS_HEADER_NAME_EMPTY"));
			}
			// NOTE -> null value are alloweds :-)
			if(value == null){
				return;
			}
			// The X-Priority value must convert to an int; header names are matched
			// case-insensitively.
			if(string.Compare(header,Constants.STR_PRIORITY, true)==0){
				// Only convertibility is checked: "3" passes, "high" throws FormatException,
				// rethrown as ArgumentException with it as inner exception; the stored value keeps
				// its original type.
				try{
					Convert.ToInt32(value);
				}
				catch(Exception e){
					throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_PRIORITY"),e);
				}
			}
			else if(string.Compare(header,Constants.STR_DATE,true)==0){
				try{
					Convert.ToDateTime(value);
				}
				catch(Exception e){
					throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_DATE"),e);
				}
			}
			else{
				string ss;
				char[] trim = {' ','\t','\r','\n'};
				try{
					ss = Convert.ToString(value);
					if(ss.Length==0){
						return;
					}
				}
				catch(Exception e){
					throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER_VALUE"),e);
				}
				// The trimmed copy feeds only the address check below; the stored value keeps its
				// whitespace, and the error message shows the untrimmed value.
				ss = ss.Trim(trim);
					
				if(string.Compare(header,Constants.STR_FROM,true)==0 || string.Compare(header,Constants.STR_SENDER,true)==0){
					string sBase = string.Empty, sDecode = string.Empty;
					if(!EmailAddressUtility.IsValidEmailAddress(ss,ref sBase,ref sDecode)){
						throw new ArgumentException(string.Format(Resource.GetString("IDS_ERROR_INVALID_EMAIL_ADDRESS_FMT"),value));
					}
				}
			}
		}

		public int Add(string key, object value){
			// NOTE -> entry key can't be null
			if(key == null){
				throw new ArgumentNullException("key");
			}
			if(key.Length == 0){
				throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER_NAME"));
			}
			ValidateHeaderValue(key,value);
			
			DictionaryEntry e = new DictionaryEntry(key,value);
			// base.Add is ArrayList.Add, not this class's override, so the entry is validated
			// once, by the call above.
			return base.Add(e);
		}

		public object this[string key] {
			get{
				if(key == null){
					throw new ArgumentNullException("key");
				}
				if(key.Length == 0){
					throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER_NAME"),"key");
				}
				// Returns the first entry whose string key matches ignoring case; null means
				// either no such header or a header stored with a null value.
				foreach(object o in this){
					if(o.GetType()!=typeof(DictionaryEntry)) {
						continue;
					}
					DictionaryEntry e = (DictionaryEntry)o;
					object k = e.Key;
					if(k == null || k.GetType()!=typeof(string)) {
						continue;
					}
					string sk = (string)k;
					if(string.Compare(sk,key,true)!=0){
						continue;
					}
					return e.Value;
				}
				return null;
			}
			set{
				if(key == null){
					throw new ArgumentNullException("key");
				}
				if(key.Length==0){
					throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER_NAME"),"key");
				}
				bool found=false;

				// Walking from the end lets RemoveAt drop an item without shifting the indexes
				// still to be visited.
				for(int i=Count;i-->0;){
					object o = base[i];
					if(o==null || o.GetType()!=typeof(DictionaryEntry)) {
						continue;
					}
					DictionaryEntry e = (DictionaryEntry)o;
					object k = e.Key;
					if(k == null || k.GetType()!=typeof(string)) {
						continue;
					}
					string sk = (string)k;
					if(string.Compare(sk,key,true)!=0){
						continue;
					}
					found = true;
					// found already a element whith that key => replace
					if(value==null){
						// No break here, so a null value removes every entry with this name, e.g.
						// two Date entries both go.
						RemoveAt(i);
					}
			        else {
						// An EmailArray is updated in place from a string without passing through
						// ValidateHeaderValue; a value of any other type throws.
						if(e.Value is EmailArray){
							EmailArray ea = (EmailArray)e.Value;
							if(value.GetType()!=typeof(string)){
									throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER_VALUE"),"value");
							}
							ea.Value = (string)value;
						}
						else{
							ValidateHeaderValue(key,value);
							e.Value = value;
						}
						// DictionaryEntry is a struct, so e is a copy; writing it back is what
						// stores the change. Only the last match is updated.
						base[i] = e;
						break;
					}
				}
				if(!found && value!=null){
					Add(key,value);	
				}
			}
		}

		public override int Add(object value){
			// NOTE -> null values are not allowed
			if(value == null){
				throw new ArgumentNullException("value");
			}
			// NOTE -> type of value object must be DictionaryEntry
			if(value.GetType() != typeof(DictionaryEntry)){
				throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER"));
			}
			DictionaryEntry e = (DictionaryEntry)value;
			// NOTE -> key of entries object must be a string
			if(e.Key.GetType() != typeof(string)){
				throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER_NAME"));
			}
			ValidateHeaderValue((string)e.Key,e.Value);
			return base.Add(value);
		}

		public override void AddRange(ICollection c){
			// NOTE -> object values will not be copied
			if(c==null){
				throw new ArgumentNullException("c");
			}
			// Every entry is checked before base.AddRange runs, so one invalid entry throws and
			// leaves the list unchanged.
			foreach(object o in c){
				if(o.GetType() != typeof(DictionaryEntry)){
					throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER"));
				}
				DictionaryEntry e = (DictionaryEntry)o;
				if(e.Key.GetType() != typeof(string)){
					throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_HEADER_NAME"));
				}
				ValidateHeaderValue((string)e.Key,e.Value);
			}
			base.AddRange(c);
		}
	}
}
