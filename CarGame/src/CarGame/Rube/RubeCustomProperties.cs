/*
 * Wraps a JSON array of named property objects and looks values up by name with a linear scan.
 * Each getter returns a typed field ("string", "float", "int" or "vec2") from the first entry
 * whose "name" equals the key. A missing key makes the getters throw ArgumentException, so HasKey
 * lets a caller test for an optional property first.
 */
using Boomlagoon.JSON;
using UnityEngine;
using System;

namespace CarGame.Rube
{
    public class RubeCustomProperties
    {
        private JSONArray jsonProperties;

        /// <summary>
        /// Private, so instances come only through FromJson; the array reference is kept as given.
        /// </summary>
        private RubeCustomProperties(JSONArray jsonProperties)
        {
            this.jsonProperties = jsonProperties;
        }

        public static RubeCustomProperties FromJson(JSONArray jsonProperties)
        {
            return new RubeCustomProperties(jsonProperties);
        }

        public bool HasKey(string key)
        {
            // With duplicate names the first match wins, the same entry the getters would read.
            foreach( var prop in jsonProperties){
                if(prop.Obj.GetString("name") == key){
                    return true;
                }
            }

            return false;
        }

        public string GetString(string key)
        {
            foreach( var prop in jsonProperties){
                if(prop.Obj.GetString("name") == key){
                    return prop.Obj.GetString("string");
                }
            }

            throw new ArgumentException(string.Format("Key '{0}' not found", key));
        }

        public float GetFloat(string key)
        {
            foreach( var prop in jsonProperties){
                if(prop.Obj.GetString("name") == key){
                    // The JSON number is narrowed to float, so very precise values lose digits.
                    return (float)prop.Obj.GetNumber("float");
                }
            }

            throw new ArgumentException(string.Format("Key '{0}' not found", key));
        }

        public int GetInt(string key)
        {
            foreach( var prop in jsonProperties){
                if(prop.Obj.GetString("name") == key){
                    // The cast truncates toward zero, so a stored 2.9 gives 2 and -2.9 gives -2.
                    return (int)prop.Obj.GetNumber("int");
                }
            }

            throw new ArgumentException(string.Format("Key '{0}' not found", key));
        }

        public Vector2 GetVector2(string key)
        {
            foreach( var prop in jsonProperties){
                if(prop.Obj.GetString("name") == key){
                    // The vec2 value may be an {x, y} object or a single number used for both
                    // axes, as ParseVertex handles.
                    return RubeParser.ParseVertex(prop.Obj["vec2"]);
                }
            }

            throw new ArgumentException(string.Format("Key '{0}' not found", key));
        }
    }
}
