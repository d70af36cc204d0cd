/*
 * Looks up localized strings by name in the assembly's embedded resource set through one
 * ResourceManager created by the static constructor.
 */
using System;
using System.Resources;
using System.Reflection;

namespace MailMill
{
	internal class Resource
	{
		//==========================================================
		static private ResourceManager m_oManager = null;

		//==========================================================
		static Resource()
		{
			if (m_oManager == null)
			{
				m_oManager = new ResourceManager("mailmill.res.resource", Assembly.GetExecutingAssembly());
			}
		}

		//==========================================================
		public static string GetString(string name)
		{
			try
			{
				return m_oManager.GetString(name);
			}
			catch (Exception x)
			{
				// Any lookup failure reaches callers as MailMillException, with the original as
				// inner exception.
				throw new MailMillException(x.Message, x);
			}
		}
	}
}
