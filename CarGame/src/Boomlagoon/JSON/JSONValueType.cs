using System;

namespace Boomlagoon.JSON
{
    // Specifies what kind of value a JSONValue object stores.
    // Basically acts as an enumerator.
    public enum JSONValueType
    {
        String, // "String" value - basically a string
        /// <summary>
        /// Integers above 2^53 lose precision when held as a double.
        /// </summary>
        Number, // "Number" value - double value
        Object, // "Object" value - a JSONObject
        Array, // "Array" value - JSONArray
        Boolean, // "Boolean" value - true or false
        Null // "Null" value - null :)
    }
}
