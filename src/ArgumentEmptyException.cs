/*
 * Application exception for an empty argument; its message text comes from resource strings rather
 * than from a stored message.
 */
using System;
using System.Text;

namespace MailMill {
  public class ArgumentEmptyException : System.ApplicationException {
    private string paramName = null;

    public ArgumentEmptyException() {
    }

    public ArgumentEmptyException(string paramName) {
      this.paramName = paramName;
    }

    public override string Message {
      get {
        // A null or empty name falls back to the generic text; otherwise the name fills the format
        // string.
        if (String.IsNullOrEmpty(paramName))
          return Resource.GetString("IDS_ERROR_ARGUMENT_EMPTY");
        return string.Format(Resource.GetString("IDS_ERROR_ARGUMENT_EMPTY_PARAM"), paramName);
      }
    }
  }
} // namespace MailMill
