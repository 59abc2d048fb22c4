/*
 * Accumulates a bracketed name=value list after a prefix, such as Ns.Point[x=1,y=<null>].
 * startIndex marks where the prefix ends. The first appended pair adds "[", later pairs add ",",
 * and ToString closes with "]" only if something was appended, so an empty builder returns just
 * the prefix. Members given as a MemberInfo or as a member-access lambda are read from the stored
 * target.
 */
namespace JallaBex.Support
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Linq.Expressions;
   using System.Reflection;
   using System.Text;

   public class ToStringBuilder<T>
   {
      private readonly StringBuilder buffer;

      private readonly int startIndex;

      private readonly T target;

      public ToStringBuilder( T target, string start = null )
      {
         if( target == null )
         {
            throw new ArgumentNullException( "target" );
         }

         if( start == null )
         {
            this.buffer = new StringBuilder( target.GetType( ).ToString( ) );
         }
         else
         {
            this.buffer = new StringBuilder( start );
         }

         this.startIndex = this.buffer.Length;
         this.target = target;
      }

      /// <summary>
      /// Defaults to false on a new builder, so null values are dropped unless it is set;
      /// ReflectionToStringBuilder sets it from its own parameter, which defaults to true.
      /// </summary>
      public bool IncludeNullValues { get; set; }

      public ToStringBuilder<T> Append( string name, object value )
      {
         if( value == null && this.IncludeNullValues )
         {
            value = "<null>";
         }

         // With IncludeNullValues off, a null value adds nothing, not even a separator.
         if( value != null )
         {
            this.StartAppend( ).Append( name ).Append( "=" ).Append( value );
         }

         return this;
      }

      public ToStringBuilder<T> Append<TResult>( Expression<Func<T, TResult>> expression )
      {
         return this.Append( GetMember( expression ) );
      }

      public ToStringBuilder<T> Append<TResult>( string name, Expression<Func<T, TResult>> expression )
      {
         return this.Append( name, GetMember( expression ) );
      }

      internal ToStringBuilder<T> Append( MemberInfo memberInfo )
      {
         var name = new string( ConvertMemberName( memberInfo.Name ).ToArray( ) );
         return this.Append( name, memberInfo );
      }

      internal ToStringBuilder<T> Append( string name, MemberInfo memberInfo )
      {
         if( memberInfo is FieldInfo )
         {
            return this.Append( name, ( (FieldInfo)memberInfo ).GetValue( this.target ) );
         }

         if( memberInfo is PropertyInfo )
         {
            // Indexers need arguments to be read, so they are skipped and print nothing.
            if( ( (PropertyInfo)memberInfo ).GetIndexParameters( ).Length > 0 )
            {
               return this;
            }

            return this.Append( name, ( (PropertyInfo)memberInfo ).GetValue( this.target, null ) );
         }

         throw new ArgumentException( string.Format( "The member '{0}' does not refer to a field or property.", memberInfo.ToString( ) ) );
      }

      public override string ToString( )
      {
         if( this.buffer.Length > this.startIndex )
         {
            this.buffer.Append( "]" );
         }

         return this.buffer.ToString( );
      }

      /// <summary>
      /// Skips the characters before the first letter and lowercases that letter, keeping the rest
      /// unchanged: "_Count" becomes "count", and "&lt;Name&gt;k__BackingField" becomes
      /// "name&gt;k__BackingField".
      /// </summary>
      private static IEnumerable<char> ConvertMemberName( string value )
      {
         var i = 0;
         while( i < value.Length && !Char.IsLetter( value[ i ] ) )
         {
            i = i + 1;
         }

         yield return Char.ToLower( value[ i++ ] );
         while( i < value.Length )
         {
            yield return value[ i++ ];
         }
      }

      private static MemberInfo GetMember<TResult>( Expression<Func<T, TResult>> expression )
      {
         // Only a bare member access passes. p => p.Id works, but for an int Id with TResult
         // object the compiler wraps the access in a Convert node, and this throws
         // ArgumentException.
         var body = expression.Body as MemberExpression;

         if( body == null )
         {
            throw new ArgumentException( string.Format( "The expression '{0}' is not a MemberExpression.", expression.ToString( ) ) );
         }

         return body.Member;
      }

      private StringBuilder StartAppend( )
      {
         // The buffer never shrinks below startIndex, so exactly one branch applies.
         if( this.buffer.Length == this.startIndex )
         {
            this.buffer.Append( "[" );
         }
         else if( this.buffer.Length > this.startIndex )
         {
            this.buffer.Append( "," );
         }

         return this.buffer;
      }
   }
}
