/*
 * Defines source location kinds with fixed numeric values 0 to 3.
 */
namespace AppBuilder
{
   public enum SourceLocationType
   {
      /// <summary>
      /// Being 0, Desktop is the default of an unset value.
      /// </summary>
      Desktop = 0,
      Folder = 1,
      HTPP = 2,
      USB = 3
   }
}
