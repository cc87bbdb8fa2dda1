/*
 * Plain data shapes: a Root holding a security string and a list of Attribute name/value pairs,
 * all with settable properties.
 */
using System;
using System.Collections.Generic;

namespace Evralia.FSE
{
    public class Attribute
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class Root
    {
        public string security { get; set; }
        public List<Attribute> attributes { get; set; }
    }
}
