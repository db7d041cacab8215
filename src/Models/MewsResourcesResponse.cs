/*
 * Body of the resources reply, which LoadSettings reads to build the room-name map.
 */
using System.Collections.Generic;

namespace Zalrotor.Pos.Extension.Mews.Models
{
    public class MewsResourcesResponse
    {
        public IEnumerable<MewsResource> Resources { get; set; }
    }
}
