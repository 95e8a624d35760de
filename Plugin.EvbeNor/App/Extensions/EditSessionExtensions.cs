/*
 * Submits an edit session with the plugin's shared credentials, through the given operation
 * service or, when none is passed, through PluginContext.Operations.
 */
using Resto.Front.Api;
using Resto.Front.Api.Editors;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class EditSessionExtensions
    {
        public static ISubmittedEntities SubmitChanges(this IEditSession editSession, IOperationService operationService = default)
            => (operationService ?? PluginContext.Operations)
                .SubmitChanges(PluginContext.Credentials, editSession);
    }
}
