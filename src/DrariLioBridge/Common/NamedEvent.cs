/*
 * Creates and opens named Windows events shared across processes. Create returns a handle only
 * when this call makes the event itself, giving it the access list from SetSecurityEvent. An event
 * that already exists, or one refused for lack of rights, gives null. Open returns an existing
 * event, and when the default open is refused it retries after checking that permission rights can
 * be obtained.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using VeldaNix.LibCs;

namespace DrariLioBridge.Common
{
	public static class NamedEvent
	{
		#region Private Methods

		/// <summary>
		/// create and set security
		/// </summary>
		private static EventWaitHandleSecurity SetSecurityEvent()
		{
			// The access list gives LocalSystem and Administrators full control and gives Everyone
			// only Synchronize and Modify, so any account can wait on the event and set or reset
			// it but cannot change its security.
			SecurityIdentifier sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			SecurityIdentifier sidBuiltinAdministrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
			SecurityIdentifier sidEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

			EventWaitHandleRights eventRights = EventWaitHandleRights.FullControl;

			EventWaitHandleAccessRule everyoneRule = new EventWaitHandleAccessRule(
			sidEveryone,
			EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
			AccessControlType.Allow
			);
			EventWaitHandleAccessRule systemRule = new EventWaitHandleAccessRule(
			sidSystem,
			eventRights,
			AccessControlType.Allow
			);

			EventWaitHandleAccessRule adminRule = new EventWaitHandleAccessRule(
			sidBuiltinAdministrators,
			EventWaitHandleRights.FullControl,
			AccessControlType.Allow
			);

			EventWaitHandleSecurity eventws_security = new EventWaitHandleSecurity();
			eventws_security.AddAccessRule(systemRule);
			eventws_security.AddAccessRule(adminRule);
			eventws_security.AddAccessRule(everyoneRule);
			return eventws_security;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Create Named Event
		/// </summary>
		/// <param name="ewhName">Event Name</param>
		/// <returns>Returns the result of the function call.</returns>
		public static EventWaitHandle Create(string ewhName, bool initialState, EventResetMode mode)
		{
			EventWaitHandle namedEvent = null;
			bool createdNew;
			bool notFound = false;
			// OpenExisting is tried first only to find out whether the event exists; both success
			// and an access refusal fall through to the null return below.
			try
			{
				// Open an existing event                
				namedEvent = EventWaitHandle.OpenExisting(ewhName);
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				Logger.Trace("[EVENT] Named event does not exist.");
				notFound = true;
			}
			catch (UnauthorizedAccessException ex)
			{
				Logger.Trace(@"[EVENT] Unauthorized access: {0}", ex.Message);
			}
			if (notFound)
			{
				namedEvent = new EventWaitHandle(initialState, mode, ewhName, out createdNew, SetSecurityEvent());
				// createdNew is false when another process made the event between the failed open
				// and this call, and that handle is closed rather than returned.
				if (createdNew)
				{
					return namedEvent;
				}
				else
				{
					Logger.Error("[EVENT] Unable to create the event.");
					namedEvent.Close();
					return null;
				}
			}
			// Here the event already existed, so the opened handle is closed and null returned; a
			// caller gets a handle only for an event it created.
			if (namedEvent != null)
				namedEvent.Close();
			return null;
		}

		/// <summary>
		/// Open Named Event
		/// </summary>
		/// <param name="ewhName">Event Name</param>
		/// <returns>Returns the result of the function call.</returns>
		public static EventWaitHandle Open(string ewhName, bool initialState, EventResetMode mode)
		{
			EventWaitHandle namedEvent = null;
			bool notFound = false;
			bool unauthorized = false;
			try
			{
				// Open an existing event                
				namedEvent = EventWaitHandle.OpenExisting(ewhName);
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				Logger.Trace("[EVENT] Named event does not exist.");
				notFound = true;
			}
			catch (UnauthorizedAccessException ex)
			{
				Logger.Trace(@"[EVENT] Unauthorized access: {0}", ex.Message);
				unauthorized = true;
			}
			// Open never creates a missing event; the missing event is only logged as a warning.
			if(notFound)
			{
				Logger.Warning("[EVENT] Unable to open the event.");
				return null;
			}
			if (unauthorized)
			{
				try
				{
					// This first open only checks that permission rights can be obtained. Its
					// handle is closed before the full-rights open that follows, which can still
					// fail and give null.
					namedEvent = EventWaitHandle.OpenExisting(ewhName, EventWaitHandleRights.ReadPermissions | EventWaitHandleRights.ChangePermissions);
					namedEvent.Close();
					namedEvent = EventWaitHandle.OpenExisting(ewhName);
					return namedEvent;
				}
				catch (UnauthorizedAccessException ex)
				{
					Logger.Error(@"[EVENT] Unable to change permissions: {0}", ex.Message);
					return null;
				}
			}
			// Reached after a default-rights open that succeeded; other exceptions from
			// OpenExisting are not caught and go to the caller.
			return namedEvent;
		}

		/// <summary>
		/// Logs each access rule, explicit and inherited, with identities translated to NT account
		/// names.
		/// </summary>
		private static void ShowSecurity(EventWaitHandleSecurity security)
		{
			Logger.Trace("\r\nCurrent access rules:\r\n");

			foreach (EventWaitHandleAccessRule rule in
				security.GetAccessRules(true, true, typeof(NTAccount)))
			{
				Logger.Trace("[EVENT]   User: {0}", rule.IdentityReference);
				Logger.Trace("[EVENT]   Type: {0}", rule.AccessControlType);
				Logger.Trace("[EVENT]   Rights: {0}", rule.EventWaitHandleRights);
			}
		}
		#endregion

	}
}
