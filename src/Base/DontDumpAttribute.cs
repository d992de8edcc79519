/*
 * Declares an empty attribute class that adds no members or behavior of its own.
 */
using System;

namespace PELRILOR.Base
{
    public class DontDumpAttribute : System.Attribute
    {
    }
}
