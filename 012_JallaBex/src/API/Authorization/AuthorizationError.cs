/*
 * Reads an OAuth-style authorization error out of a header string. FromHeader asks Newtonsoft's
 * DefaultContractResolver for this class's JSON contract. That contract names the properties by
 * their DataMember names, error and error_description. For each property it searches the header
 * for name="value" and stores the value it finds. Any property that has no match in the header
 * stays null.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Text.RegularExpressions;
using JallaBex.Support;

namespace JallaBex.API.Authorization
{
    [DataContract]
    public class AuthorizationError
    {
        [DataMember(Name = "error")]
        public String Error { get; set; }

        [DataMember(Name = "error_description")]
        public String ErrorDescription { get; set; }

        public static AuthorizationError FromHeader(string header)
        {
            JsonObjectContract contract = (JsonObjectContract)new DefaultContractResolver().ResolveContract(typeof(AuthorizationError));

            AuthorizationError error = new AuthorizationError();
            foreach (JsonProperty property in contract.Properties)
            {
                string propertyName = property.PropertyName;
                // For the error property the pattern is error="([^"]*)", so a header containing
                // error="invalid_token" yields invalid_token. A quoted value cannot itself contain
                // a double quote.
                Match match = Regex.Match(header, String.Format("{0}=\"([^\"]*)\"", propertyName));
                string propertyValue = (match.Success) ? match.Groups[1].Value : null;
                // A failed match is skipped, so a header with neither key returns an instance
                // whose two properties are both null.
                if (propertyValue != null)
                    property.ValueProvider.SetValue(error, propertyValue);
            }

            return error;
        }
    }
}
