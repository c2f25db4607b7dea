using System;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessAdapter.Implementations
{
   /// <summary>
   ///    Extensions methods.
   /// </summary>
   public static class Extensions
   {
      /// <summary>
      ///    Gets the concrete type corresponding to the API level.
      /// </summary>
      ///
      /// <param name="apiLevel"> The API level. </param>
      ///
      /// <exception cref="ArgumentOutOfRangeException"> Thrown when one or more arguments are
      ///                                                outside the required range. </exception>
      ///
      /// <returns>
      ///    The type.
      /// </returns>
      public static Type ToType(this ApiLevel apiLevel)
      {
         // Maps each API level to the Global type of its Openness assembly. None, and any
         // level without a case, throws. A new ApiLevel member needs a case here before it can be
         // used.
         switch(apiLevel)
         {
            case ApiLevel.V21:
               return typeof(OpennessApi21_1.Implementations.Global);
            default:
               throw new ArgumentOutOfRangeException(nameof(apiLevel), apiLevel, null);
         }
      }
   }
}
