namespace JallaBex.Support
{
   using System;

   public static class ToStringInclude
   {
      /// <summary>
      /// Passed to ToStringIncludeAttribute to show no unattributed members of a kind.
      /// </summary>
      public enum Nullable
      {
         Null
      }
   }

   /// <summary>
   /// Shows a field or property under the given name.
   /// </summary>
   [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
   public sealed class ToStringAttribute : Attribute
   {
      public ToStringAttribute( string name )
      {
         this.Name = name;
      }

      public string Name { get; private set; }
   }
}
