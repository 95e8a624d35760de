/*
 * Finds the bonus payment type by comparing each available payment type's name with a fixed list
 * of known names, ignoring spaces and letter case. When nothing matches, it logs an error and
 * returns null. When several types match, it logs an error but still returns the first one.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Serilog;
using System.Linq;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class OperationServiceExtensions
    {
        #region Public Methods

        public static IPaymentType GetBonusPaymentType(this IOperationService operation)
        {
            // Example: "BeInTouch - Бонусы" becomes "beintouch-бонусы", so a type named "BeInTouch
            // -Бонусы" also matches.
            var paymentTypesNames = PaymentTypesNames.Select(item => item.Replace(" ", "").ToLower());

            // The query is lazy, so Any, Count and First each call GetPaymentTypes again.
            var paymentTypes = operation.GetPaymentTypes().Where
            (
                item => paymentTypesNames.Contains(item.Name.Replace(" ", "").ToLower())
            );

            if (!paymentTypes.Any())
            {
                Log.Error("Не удалось найти бонусный тип оплаты. Доступные наименования типов оплат: {@PaymentTypeNames}.", operation.GetPaymentTypes().Select(item => item.Name));
                return null;
            }
            else if (paymentTypes.Count() > 1)
            {
                Log.Error("Было найдено больше одного типа оплат с подходящим названием. Доступные наименования типов оплат: {@PaymentTypeNames}.", operation.GetPaymentTypes().Select(item => item.Name));
                return paymentTypes.First();
            }
            else return paymentTypes.Single();
        }

        #endregion

        #region Private Fields

        private static readonly string[] PaymentTypesNames =
        {
            "Бонусы BeInTouch",
            "BeInTouch - Бонусы",
            "Бонусы SelfCheckIn"
        };

        #endregion
    }
}
