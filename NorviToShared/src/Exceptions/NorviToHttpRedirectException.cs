/*
 * Exception carrying a redirect's target URL and the URI of the response that issued it, both
 * fixed at construction; it passes no message to the base Exception.
 */
using System;
using System.Net.Http;

namespace NorviTo.Shared.Exceptions
{
    public class NorviToHttpRedirectException : Exception
    {
        public string TargetUrl { get; private set; }
        public Uri ResponseOrigin { get; private set; }

        public NorviToHttpRedirectException(string targetUrl, Uri responseOrigin)
        {
            this.TargetUrl = targetUrl;
            this.ResponseOrigin = responseOrigin;
        }
    }
}
