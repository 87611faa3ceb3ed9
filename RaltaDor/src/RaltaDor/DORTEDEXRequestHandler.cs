/*
 * Decides for each request whether the interceptor takes part. With no interceptor, null tells the
 * browser to handle the request itself. Otherwise the interceptor may return its own resource
 * handler. If it returns null, a small wrapper is used instead, so the interceptor still chooses
 * the filter for each response. The handler and every wrapper share the same interceptor.
 */
using CefSharp;

namespace RaltaDor
{
    /// <summary>
    /// The browser's request handler: hands each resource request to the interceptor, and the
    /// responses to its filter. Without an interceptor the browser handles requests itself.
    /// </summary>
    class DORTEDEXRequestHandler : IRequestHandler
    {
        private readonly IRequestInterceptor interceptor;

        public DORTEDEXRequestHandler(IRequestInterceptor interceptor)
        {
            this.interceptor = interceptor;
        }

        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            if (interceptor == null)
            {
                return null;
            }
            // disableDefaultHandling is passed by reference so that whatever the interceptor sets
            // reaches the browser.
            return interceptor.HandleRequest(browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling)
                ?? new ResponseFilterHandler(interceptor);
        }

        class ResponseFilterHandler : IResourceRequestHandler
        {
            private readonly IRequestInterceptor interceptor;

            public ResponseFilterHandler(IRequestInterceptor interceptor)
            {
                this.interceptor = interceptor;
            }

            public IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
            {
                return interceptor.FilterResponse(browser, frame, request, response);
            }
        }
    }
}
