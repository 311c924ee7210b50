/*
 * Creates and opens a named Windows event that several processes can share. Create makes a new
 * event only when OpenExisting reports that none exists, and gives it the access list built by
 * SetSecurityEvent. Open only attaches to an event that is already there. Create's comment assigns
 * it to the service side, which makes the event; other processes then call Open with the same
 * name.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using VeldaNix.LibCs;

namespace DrariLioBle
{
	public static class NamedEvent
	{
		/// <summary>
		/// Builds the access list. LocalSystem and Administrators get full control, while Everyone
		/// gets only Synchronize (wait on the event) and Modify (set or reset it), so other
		/// accounts can signal and wait but hold no right to change the permissions.
		/// </summary>
		private static EventWaitHandleSecurity SetSecurityEvent()
		{
			SecurityIdentifier sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			SecurityIdentifier sidAdmin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
			SecurityIdentifier sidEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

			EventWaitHandleAccessRule everyoneRule = new EventWaitHandleAccessRule(sidEveryone, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);

			EventWaitHandleAccessRule systemRule = new EventWaitHandleAccessRule(sidSystem, EventWaitHandleRights.FullControl, AccessControlType.Allow);

			EventWaitHandleAccessRule adminRule = new EventWaitHandleAccessRule(sidAdmin, EventWaitHandleRights.FullControl,
				AccessControlType.Allow);

			EventWaitHandleSecurity ewhaccess = new EventWaitHandleSecurity();
			ewhaccess.AddAccessRule(systemRule);
			ewhaccess.AddAccessRule(adminRule);
			ewhaccess.AddAccessRule(everyoneRule);

			return ewhaccess;
		}

		//Pour créer l'événement (NamedEvent) par service, utiliser cette méthode
		public static EventWaitHandle Create(string ewhName, bool initialState, EventResetMode mode)
		{
			EventWaitHandle ewh = null;
			bool notFound = false;

			// This probe decides the outcome: the event is created only when this open fails with
			// WaitHandleCannotBeOpenedException, while a successful open or an access denial both
			// end in null below.
			try{
				ewh = EventWaitHandle.OpenExisting(ewhName);
			}
			catch (WaitHandleCannotBeOpenedException ){
				Logger.Trace("[EVENT] Named event does not exist.");
				notFound = true;
			}
			catch (System.UnauthorizedAccessException e){
				Logger.Trace("[EVENT] Unauthorized access: {0}", e.Message);
			}
			
			if (notFound ){
				bool createdNew;
				// createdNew can still be false if another process created the same name between
				// the probe and this call; the handle is then closed and null returned, since the
				// constructor does not apply this security to an event that already exists.
				ewh = new EventWaitHandle(initialState, mode, ewhName, out createdNew, SetSecurityEvent());
				if (createdNew ) {
					return ewh;
				}
				else{
					Logger.Error("[EVENT] Unable to create the event.");
					ewh.Close();
					return null;
				}
			}
			// Reached when the event already existed (its handle is closed) or when access was
			// denied (ewh is still null); both give null.
			if (ewh != null)
				ewh.Close();
			return null;
		}

		//S'il existe déjà un événement (NamedEvent), on l'ouvre avec cette méthode.
		public static EventWaitHandle Open(string ewhName, bool initialState, EventResetMode mode)
		{
			EventWaitHandle ewh = null;
			bool notFound = false;
			bool unauthorized = false;

			try{
				ewh = EventWaitHandle.OpenExisting(ewhName);
			}
			catch (WaitHandleCannotBeOpenedException){
				Logger.Trace("[EVENT] Named event does not exist.");
				notFound = true;
			}
			catch (System.UnauthorizedAccessException e){
				Logger.Trace("[EVENT] Unauthorized access: {0}", e.Message);
				unauthorized = true;
			}

			if (notFound){
				Logger.Warning("[EVENT] Unable to open the event.");
				return null;
			}
			else if (unauthorized){
				try{
					ewh = EventWaitHandle.OpenExisting(ewhName, EventWaitHandleRights.ReadPermissions | EventWaitHandleRights.ChangePermissions);
					ewh.Close();
					ewh = EventWaitHandle.OpenExisting(ewhName);
					return ewh;
				}
				catch(System.UnauthorizedAccessException e){
					Logger.Error("[EVENT] Unable to change permissions: {0}", e.Message);
					return null;
				}
			}
			else
				return ewh;
		}

		/// <summary>
		/// Writes each explicit and inherited rule of the given security object to the trace log,
		/// with identities translated to NTAccount names.
		/// </summary>
		private static void ShowSecurity(EventWaitHandleSecurity security)
		{
			Logger.Trace("\r\nCurrent access rules:\r\n");
			foreach (EventWaitHandleAccessRule rule in
				security.GetAccessRules(true, true, typeof(NTAccount))) {
				Logger.Trace("[EVENT]   User: {0}", rule.IdentityReference);
				Logger.Trace("[EVENT]   Type: {0}", rule.AccessControlType);
				Logger.Trace("[EVENT]   Rights: {0}", rule.EventWaitHandleRights);
			}
		}
	}
}
