/*
 * Converts front-end orders into the client library's Order and DeliveryOrder models. The bill
 * code, bonus-spend flag and payment limit come from private helpers. Each helper catches and logs
 * its own failures and falls back to an empty string, false or a zero limit, so a failing lookup
 * never aborts the conversion.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Clients.BeInTouch.Models;

namespace Plugin.EvbeNor.App.Extensions.Order
{
	public static class OrderBitExtensions
	{
		private static string GetBillCode(this IOrder order)
		{
			try
			{
				var billCode = order.GetOrderCode();
				// Null or whitespace codes become an empty string. This includes the null that
				// GetOrderCode returns for delivery orders.
				return !String.IsNullOrWhiteSpace(billCode) ? billCode : String.Empty;
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
				return String.Empty;
			}
		}

		private static bool GetIsBonusesSpend(this IOrder order)
		{
			try
			{
				return order.CheckWithBonuses();
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
				return false;
			}
		}

		private static PaymentLimit GetPaymentLimit(this IOrder order)
		{
			try
			{
				var maxSum = 0m;

				var reserveSum = order.GetPointsReserve() ?? 0.0m;
				// A positive points reserve takes precedence over the main payment limit. For
				// example, a reserve of 150 gives MaxSum 150, while a reserve of 0 with a main
				// limit of 300 gives 300. MinSum is always 0.
				if (reserveSum > 0)
				{
					maxSum = reserveSum;
				}
				else
				{
					maxSum = order.GetMainPaymentLimit()?.MaxSum ?? 0.0m;					
				}

				return new PaymentLimit
				{
					MaxSum = maxSum,
					MinSum = 0,
				};
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
				return new PaymentLimit
				{
					MaxSum = 0,
					MinSum = 0
				};
			}
		}

		public static Clients.BeInTouch.Models.Order ToBitOrder(this IOrder order, IClient client)
		{
			var bitOrder = new Clients.BeInTouch.Models.Order(order)
			{
				BillCode = order.GetBillCode(),
				IsBonusesSpend = order.GetIsBonusesSpend(),
				PaymentLimit = order.GetPaymentLimit()
			};

			try
			{
				// Client and phone are filled only for non-delivery orders that have a known
				// client. The phone is the first listed one, or empty.
				if (order is not IDeliveryOrder && client != null)
				{
					bitOrder.Client = client;
					bitOrder.Phone = client.Phones?.FirstOrDefault()?.Value ?? String.Empty;
				}
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
			}

			return bitOrder;
		}

		public static DeliveryOrder ToBitDeliveryOrder(this IDeliveryOrder order)
		{
			return new DeliveryOrder(order)
			{
				BillCode = order.GetBillCode(),
				IsBonusesSpend = order.GetIsBonusesSpend(),
				PaymentLimit = order.GetPaymentLimit()
			};
		}
	}
}
