using System;


namespace Dorveren.Cloud.Printing
{
   /// <summary>
   /// Represents a print folder
   /// </summary>
   public abstract class PrintDestination
   {
      /// <summary>
      /// Gets or sets the UNCPath - file share
      /// </summary>
      public string UNCPath { get; set; }

      /// <summary>
      /// Creates an instance of the <see cref="PrintDestination"/> class.
      /// </summary>
      public PrintDestination() { }

      /// <summary>
      /// Initializes the print destination with a value.
      /// </summary>
      /// <param name="path"></param>
      public virtual void Initialize(string path)
      {
         UNCPath = path;
      }

      /// <summary>
      /// Indicates whether the destination is Available or not.
      /// </summary>
      /// <returns></returns>
      public abstract bool IsAvailable();

      /// <summary>
      /// Indicates whether the destination was previously Available.
      /// 
      /// This is used to indicate whether the destination might be Available
      /// later on if it is not currently Available.
      /// </summary>
      /// <returns></returns>
      public abstract bool WasAvailable();

      /// <summary>
      /// Determines whether this instance and another specified <see cref="PrintDestination"/> object have the same value.
      /// </summary>
      /// <param name="obj">The PrintDestination to compare with this instance</param>
      /// <returns><c>True</c> if the value is the same as this instance, otherwise <c>False</c>.</returns>
      public override bool Equals(object obj)
      {
         PrintDestination printDestination = obj as PrintDestination;
         return (printDestination != null && UNCPath.Equals(printDestination.UNCPath));
      }

      /// <summary>
      /// Returns the hash code for this PrintDestination.
      /// </summary>
      /// <returns>A 32-bit signed integer hash code.</returns>
      public override int GetHashCode()
      {
         return UNCPath.GetHashCode();
      }
   }
}
