/*
 * Contract for a CefSharp request hook: it takes a job UI entry, handles requests and filters
 * responses, can be reset, and builds a request context.
 */
using CefSharp;

namespace RaltaDor
{
    public interface IRequestInterceptor
    {
        void SetUI(IURLDLPlugins.IJobUIEntry uiEntry);
        IResourceRequestHandler HandleRequest(IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        IResponseFilter FilterResponse(IBrowser browser, IFrame frame, IRequest request, IResponse response);
        void Reset();
        IRequestContext CreateContext();
    }
}
