/*
 * Builds a text form of an object from its fields and properties by reflection, feeding each
 * chosen member into a ToStringBuilder<T>. Members are gathered from the runtime type, sorted by
 * metadata token and filtered one by one. A member with ToStringExclude is dropped, and one with a
 * ToStringAttribute is kept under that attribute's Name. Any other member is kept only if it
 * matches the binding flags from the class's ToStringInclude, or public instance members when the
 * class has no ToStringInclude.
 */
namespace JallaBex.Support
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Reflection;

   public static class ReflectionToStringBuilder
   {
      public static string ToString<T>( T target, string start = null, bool includeNullValues = true )
      {
         if( target == null )
         {
            throw new ArgumentNullException( "target" );
         }

         var buffer = new ToStringBuilder<T>( target, start )
         {
            IncludeNullValues = includeNullValues
         };

         var targetType = target.GetType( );
         var members = new List<MemberInfo>( );

         // Public and non-public, instance and static members are all collected here, because
         // filtering happens later. This lets the attributes be seen even on members that the
         // default flags would reject.
         members.AddRange( target.GetType( ).GetFields( BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField ) );
         members.AddRange( target.GetType( ).GetProperties( BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty ) );

         var include = targetType.GetCustomAttribute<ToStringIncludeAttribute>( );
         var fields = include != null ? include.Fields : BindingFlags.Instance | BindingFlags.Public;
         var properties = include != null ? include.Properties : BindingFlags.Instance | BindingFlags.Public;

         // Field tokens carry table 0x04 and property tokens table 0x17 in their top byte, so
         // every field sorts before every property, and each group keeps metadata order.
         foreach( var current in members.OrderBy( member => member.MetadataToken ) )
         {
            var member = current;
            if( member.GetCustomAttribute<ToStringExcludeAttribute>( ) == null )
            {
               var attribute = member.GetCustomAttribute<ToStringAttribute>( );
               if( attribute == null )
               {
                  // If include null then exclude everything, otherwise get member with default binding flags.
                  if( member is FieldInfo )
                  {
                     // Looking the member up again by name with the chosen flags is the actual
                     // filter: under the defaults, a private field such as _count comes back null
                     // here and is skipped.
                     member = fields.HasValue ? targetType.GetField( member.Name, fields.Value ) : default( FieldInfo );
                  }
                  else if( member is PropertyInfo )
                  {
                     member = properties.HasValue ? targetType.GetProperty( member.Name, properties.Value ) : default( PropertyInfo );
                  }
                  else
                  {
                     throw new ArgumentException( string.Format( "The member '{0}' does not refer to a field or property.", member.ToString( ) ) );
                  }

                  if( member == default( MemberInfo ) )
                  {
                     continue;
                  }
               }

               // An attributed member bypasses the flag filter, so a private field with
               // ToStringAttribute is still printed.
               if( attribute != null )
               {
                  buffer.Append( attribute.Name, member );
               }
               else
               {
                  buffer.Append( member );
               }
            }
         }

         return buffer.ToString( );
      }
   }

   [AttributeUsage( AttributeTargets.Class )]
   public sealed class ToStringIncludeAttribute : Attribute
   {
      public ToStringIncludeAttribute( BindingFlags fields = ( BindingFlags.Instance | BindingFlags.Public ), BindingFlags properties = ( BindingFlags.Instance | BindingFlags.Public ) )
      {
         this.Fields = fields;
         this.Properties = properties;
      }

      /// <summary>
      /// The ToStringInclude.Nullable argument is never read; choosing this overload only sets
      /// Properties to null, which leaves out every unattributed property.
      /// </summary>
      public ToStringIncludeAttribute( BindingFlags fields, ToStringInclude.Nullable properties )
      {
         this.Fields = fields;
         this.Properties = null;
      }

      public ToStringIncludeAttribute( ToStringInclude.Nullable fields, BindingFlags properties )
      {
         this.Fields = null;
         this.Properties = properties;
      }

      /// <summary>
      /// With both set to null, only members that carry ToStringAttribute appear in the output.
      /// </summary>
      public ToStringIncludeAttribute( ToStringInclude.Nullable fields, ToStringInclude.Nullable properties )
      {
         this.Fields = null;
         this.Properties = null;
      }

      internal BindingFlags? Fields { get; private set; }

      internal BindingFlags? Properties { get; private set; }
   }

   /// <summary>
   /// This attribute is checked before ToStringAttribute, so exclusion wins when a member carries
   /// both.
   /// </summary>
   [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
   public sealed class ToStringExcludeAttribute : Attribute
   {
   }
}
