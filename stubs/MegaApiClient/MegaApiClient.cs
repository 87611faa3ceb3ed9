// Small working replacement for the file-host client (MegaApiClient) that the browser-runtime
// install calls: an anonymous session that downloads the linked file over HTTP(S) to a path.
using System;
using System.Net;

namespace CG.Web.MegaApiClient
{
    public interface INode
    {
        Uri Link { get; }
    }

    public class MegaApiClient
    {
        bool loggedIn;

        public void LoginAnonymous()
        {
            loggedIn = true;
        }

        public INode GetNodeFromLink(Uri uri)
        {
            if (!loggedIn)
                throw new InvalidOperationException("Not logged in");
            return new Node(uri);
        }

        public void DownloadFile(INode node, string outputFile)
        {
            using (var client = new WebClient())
            {
                client.DownloadFile(node.Link, outputFile);
            }
        }

        class Node : INode
        {
            public Node(Uri link) { Link = link; }
            public Uri Link { get; }
        }
    }
}
