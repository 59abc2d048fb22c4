/*
 * Holds a string-keyed dictionary of loosely typed parameters and gives subclasses typed access to
 * it. GetParameter returns the default for a missing key. Otherwise it converts the stored object
 * by one of four routes: a direct cast, an enum parse from a string, a subclass-supplied
 * byte-array conversion, or Convert.ChangeType. SetParameter writes values, and writing null
 * removes the key.
 */
using JallaBex.Support;
using System;
using System.Collections.Generic;

namespace JallaBex.Device.IO
{
    public abstract class BaseParameterType
    {
        protected BaseParameterType() :
            this(new Dictionary<string, object>())
        {
        }

        protected BaseParameterType(Dictionary<string, object> parameters)
        {
            this.Parameters = parameters;
        }

        public virtual Dictionary<string, object> Parameters { get; private set; }

        protected object GetParameter(string key)
        {
            object obj;

            Parameters.TryGetValue(key, out obj);

            return obj;
        }

        protected TParameter GetParameter<TParameter>(string key)
        {
            var type = typeof(TParameter);
            object obj;

            if (!Parameters.TryGetValue(key, out obj))
                return default(TParameter);

            if (obj is TParameter)
                return obj.CastTo<TParameter>();

            // A value that isn't already the enum type must be stored as a string, because it is
            // cast to string before EnumUtils parses it.
            if (type.IsEnum)
                return EnumUtils.Parse(type, (string)obj).CastTo<TParameter>();

            // Byte arrays skip Convert.ChangeType and go through the subclass's ToByteArray
            // instead.
            if (type == typeof(byte[]))
                return ToByteArray(obj).CastTo<TParameter>();

            return Convert.ChangeType(obj, type).CastTo<TParameter>();
        }

        protected void SetParameter(string key, object value)
        {
            // SetParameter never stores null; it deletes the key, so a later typed read yields
            // default(TParameter).
            if (value == null)
            {
                Parameters.Remove(key);
                return;
            }

            if (!Parameters.ContainsKey(key))
                Parameters.Add(key, value);
            else
                Parameters[key] = value;
        }

        protected abstract byte[] ToByteArray(object value);
    }
}
