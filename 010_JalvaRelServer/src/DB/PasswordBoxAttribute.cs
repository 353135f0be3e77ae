/*
 * Empty marker attribute: it holds no data, so only its presence counts.
 */
using System;

namespace JalvaRel.Server.DB
{
    public class PasswordBoxAttribute : Attribute
    {
        public PasswordBoxAttribute() { }
    }
}
