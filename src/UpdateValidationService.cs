/*
 * Checks made around a release: a health ping of the local adapter after the services start, and
 * an administrator check before a release that needs one. Each failure raises its own exception
 * type, which Program maps to an exit code.
 */
using PrineRel.Exceptions;
using PrineRel.Helpers;
using System;
using System.Linq;
using System.Security.Principal;

namespace PrineRel
{
    internal class UpdateValidationService : IUpdateValidationService
    {
        public void PingErx()
        {
            System.Collections.Generic.List<Dorvafen.ScriptExchange.DataContracts.PingResult> result;
            try
            {
                var adapterHelper = new Helpers.DorvafenAdapterHelper.DorvafenStandardAdapterService("http://localhost:3440/StandardAdapterService.svc/outbound");
                result = adapterHelper.Ping();
                // Results are logged before they are judged, so the log shows which check failed.
                result.ForEach(x =>
                    LogHelper.WriteInfo($"Ping test: {x.Name}:{x.IsSuccessful}")
               );
            }
            catch (Exception ex)
            {
                // Any error reaching or calling the endpoint is wrapped, so callers see one
                // exception type.
                throw new DorvafenPingException("The Erx Adapter Ping failed with exception.", ex);
            }

            // These checks sit outside the try so that their exceptions are not wrapped a second
            // time.
            if (result.Any(p => !p.IsSuccessful))
            {
                throw new DorvafenPingException("The Erx Adapter Ping returned a non-success status.");
            }

            // At least three results must come back, even if all of them report success.
            if (result.Count() < 3)
            {
                throw new DorvafenPingException("The Erx Adapter Ping returned less than 3 results.");
            }
        }

        public void ThrowIfNotAdmin()
        {
            var currentIdentity = WindowsIdentity.GetCurrent();
            if (currentIdentity == null)
            {
                LogHelper.WriteWarning("Could not get current user identity. Exiting.");
                throw new UserNotAdminException("Could not get current user identity");
            }

            // Checks membership in the built-in Administrators role for the identity running the
            // process.
            var isMemberOfRole = new WindowsPrincipal(currentIdentity).IsInRole(WindowsBuiltInRole.Administrator);

            LogHelper.WriteInfo($"User is in admin role: {isMemberOfRole}");

            if (!isMemberOfRole)
            {
                throw new UserNotAdminException("User doesn't have Admin rights. Exiting.");
            }
        }
    }
}
