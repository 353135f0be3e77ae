/*
 * Attribute with no properties, so it can only mark a target by presence.
 */
using System;

namespace JalvaRel.Server.DB
{
    public class PasswordBoxAttribute: Attribute
    {
        public PasswordBoxAttribute()
        {

        }
    }
}
