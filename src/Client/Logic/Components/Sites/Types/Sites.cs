using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// The status of every deployed site, keyed by site name.
    /// </summary>
    public class Sites
    {
        public Sites() : this(new Dictionary<string, SiteStatus>())
        {
        }

        public Sites(Dictionary<string, SiteStatus> statuses)
        {
            Statuses = statuses;
        }

        public Dictionary<string, SiteStatus> Statuses { get; }
    }
}
