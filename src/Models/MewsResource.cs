/*
 * A resource's id and name, used to map room names to resource ids.
 */
using System;

namespace Zalrotor.Pos.Extension.Mews.Models
{
    public class MewsResource
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
