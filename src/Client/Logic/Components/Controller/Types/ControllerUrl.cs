using System;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The address of a controller (https://host[:port]); the REST paths are appended to it.
    /// </summary>
    public class ControllerUrl
    {
        public ControllerUrl(Uri url)
        {
            Url = url ?? throw new ArgumentNullException(nameof(url));
        }

        public ControllerUrl(string url)
            : this(new Uri(url, UriKind.Absolute))
        {
        }

        public Uri Url { get; }

        public override string ToString() => Url.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }
}
