/*
 * Adds logging to SignalR's hub pipeline. Errors raised while invoking hub methods are written to
 * the log, along with their direct inner exception, before the default handling runs.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;


namespace SchemaplicSrvSr
{
    internal class ErrorHandlingPipelineModule : HubPipelineModule
    {
        protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            Logger.LogException(exceptionContext.Error);

            // Only one level of inner exception is logged separately, although the outer ToString
            // also includes the nested exceptions.
            if (exceptionContext.Error.InnerException != null)
            {
                Logger.LogException(exceptionContext.Error.InnerException);
            }

            base.OnIncomingError(exceptionContext, invokerContext);
        }

        protected override bool OnBeforeDisconnect(IHub hub, bool stopCalled)
        {
            return base.OnBeforeDisconnect(hub, stopCalled);
        }
    }
}
