/*
 * Answers order requests for a web server: each handler takes the client socket and usually an
 * order id, reads the order through PluginContext.Operations, and writes a JSON reply through
 * WebServer.WebServerEngine. Some handlers also print the order to bill or change its bonus state
 * before replying. Payment limits for the main wallet and the deposit wallet come from
 * PluginContext.PaymentClient. Some handlers reply with typed TemplateResponce wrappers, and
 * others with anonymous objects whose Status is the string "200". Start, Stop and Restart pass
 * straight through to the single WebServer this handler owns.
 */
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Serilog;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Authentication.ExtendedProtection;
using System.Text;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
namespace Plugin.EvbeNor.App.Handlers
{
	public class WebServerHandler : IWebServerHandler
	{
		/// <summary>
		/// Created once in the constructor and reused by Start, Stop and Restart, so all the
		/// callbacks stay bound to the same server.
		/// </summary>
		private WebServer WebServer { get; set; }

		public WebServerHandler()
		{
			// Each request kind is routed by assigning a method below to the matching action
			// property, so the handlers are in place before Start can run.
			WebServer = new WebServer()
			{
				OrderToBillAction = OrderToBill,
				OrderPaymentLimitAction = OrderPaymentLimit,
				BonusesSpendAction = BonusesSpend,
				GetOrdersAction = GetOrders,
				AddGuestAction = AddGuest,
				GetPaymentTypesAction = GetPaymentTypes,
				GetBonusLimitsAction = GetBonusLimits,
				SetOrderToBillAction = SetOrderToBill,
			};
		}

		public void Restart()
		{
			WebServer.Restart();
		}

		public void Start()
		{
			WebServer.Start();
		}

		public void Stop()
		{
			WebServer.Stop();
		}

		/// <summary>
		/// Rejects an order already in Bill status with a bad request. Otherwise it prints the
		/// unprinted kitchen items first, then the bill cheque, and then queries both wallet
		/// limits, which is why the order must be re-read before it is sent back.
		/// </summary>
		void OrderToBill(Socket clientSocket, Guid orderId)
		{
			var credentials = PluginContext.Credentials;
			var order = PluginContext.Operations.GetOrderById(orderId);

			if (order != null && order.Status == OrderStatus.Bill)
			{
				WebServer.WebServerEngine.Send_BadRequest(clientSocket, new TemplateResponce
				{
					Status = RestSharp.ResponseStatus.Error,
					ErrorMessage = $"Order '{orderId}' status is already bill."
				});

				return;
			}

			if (order != null)
			{
				// Only cooking items still in NotPrinted status are sent, and the print call is
				// skipped when there are none.
				var items = order.Items.OfType<IOrderCookingItem>().Where(i => i.Status == OrderItemStatus.NotPrinted).ToList();
				if (items.Any())
					PluginContext.Operations.PrintOrderItems(credentials, order, items);
				PluginContext.Operations.PrintBillCheque(credentials, order, PrinterSelectionMode.None);

				var paymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);
				// With no deposit wallet configured, Guid.Empty is queried. Any failure comes back
				// as an error wrapper inside the result rather than an exception, so the reply is
				// still 200.
				var depositPaymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);
				// The order read before printing does not reflect the new status, so the current
				// version is what goes into the reply.
				order = order.GetCurrentVersion();

				WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<OrderToBillResult>
				{
					Status = RestSharp.ResponseStatus.Completed,
					Result = new OrderToBillResult
					{
						PaymentLimit = paymentLimit,
						DepositPaymentLimit = depositPaymentLimit,
						Order = order

					}
				});

			}
			else
			{
				WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
				{
					Status = RestSharp.ResponseStatus.Error,
					ErrorMessage = $"Order '{orderId}' not found."
				});
			}


		}

		private void OrderPaymentLimit(Socket clientSocket, Guid orderId)
		{
			var order = PluginContext.Operations.GetOrderById(orderId);

			if (order != null)
			{
				// Recomputes the order's payment limits before they are read, so the reply carries
				// fresh values. No status check is made here.
				order.UpdatePaymentLimits(PluginContext.Operations);

				var paymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);
				var depositPaymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

				WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<OrderPaymentLimit>
				{
					Status = RestSharp.ResponseStatus.Completed,
					Result = new OrderPaymentLimit
					{
						PaymentLimit = paymentLimit,
						DepositPaymentLimit = depositPaymentLimit
					}
				});
			}
			else
			{
				WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
				{
					Status = RestSharp.ResponseStatus.Error,
					ErrorMessage = $"Order '{orderId}' not found."
				});
			}
		}

		/// <summary>
		/// Marks the order as paid with bonuses, refreshes its limits, and returns only the main
		/// wallet limit together with the updated order.
		/// </summary>
		private void BonusesSpend(Socket clientSocket, Guid orderId)
		{
			var order = PluginContext.Operations.GetOrderById(orderId);

			if (order != null)
			{
				var orderModified = PluginContext.Operations.GetOrderById(orderId);
				// Applied to a second copy of the order fetched by the same id, while the limit
				// refresh below uses the first copy.
				orderModified.AsWithBonuses();
				order.UpdatePaymentLimits(PluginContext.Operations);

				var paymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);
				order = order.GetCurrentVersion();

				WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<BonusesSpendData>
				{
					Status = RestSharp.ResponseStatus.Completed,
					Result = new BonusesSpendData
					{
						PaymentLimit = paymentLimit,
						Order = order
					}
				});
			}
			else
			{
				WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
				{
					Status = RestSharp.ResponseStatus.Error,
					ErrorMessage = $"Order '{orderId}' not found."
				});
			}
		}

		/// <summary>
		/// Guid.Empty lists every open order. Any other id narrows the list to that order, or to
		/// nothing if it is absent or closed. Delivery orders and orders with a CloseTime are
		/// always excluded. Example: three open dine-in orders and an empty id give Count "3".
		/// </summary>
		void GetOrders(Socket clientSocket, Guid orderId)
		{
			var orders = PluginContext.Operations.GetOrders()
				.Where(order => order is IDeliveryOrder == false)
				.Where(i => orderId == Guid.Empty || i.Id == orderId)
				.Where(i => !i.CloseTime.HasValue).ToList();
			var body = new
			{
				Status = "200",
				Count = orders.Count.ToString(),
				Data = orders
			}.ToJson();

			WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(body));
		}

		/// <summary>
		/// Checks run in order: order id, then guest, then order existence, then the re-add rule.
		/// The first one that fails answers and stops the handler.
		/// </summary>
		private void AddGuest(Socket clientSocket, Guid orderId, string guest, string key)
		{
			if (orderId == Guid.Empty)
			{
				WebServer.WebServerEngine.Send_BadRequest(clientSocket, "Value 'orderId' is not correct or empty.");
				return;
			}
			if (guest == string.Empty)
			{
				WebServer.WebServerEngine.Send_BadRequest(clientSocket, "Value 'guest' is not correct or empty.");
				return;
			}

			// The pattern is not anchored, so any run of eight or more digits anywhere marks the
			// guest as plain. Anything else is decrypted with key, which must contain a colon;
			// otherwise the [1] index throws IndexOutOfRangeException.
			if (!System.Text.RegularExpressions.Regex.IsMatch(guest, @"(\d){8,}"))
			{
				guest = Cryptography.Decrypt(guest, key.Split(':')[0], key.Split(':')[1]);
			}

			var prefOrder = PluginContext.Operations.TryGetOrderById(orderId);
			if (prefOrder == null)
			{
				WebServer.WebServerEngine.Send_NotFound(clientSocket, $"Order '{orderId}' not found.");
				return;
			}
			// Rejects only when the order is not New and already has customers. A non-New order
			// with no customers is still accepted.
			if (prefOrder.Status != OrderStatus.New && prefOrder.CustomerIds?.Any() == true)
			{
				WebServer.WebServerEngine.Send_BadRequest(clientSocket, "When re-adding guest, order must be in status 'New'");
				return;
			}

			OrderExtensions.DoCheckIn(orderId, guest, out var balance);

			// Blocks the request thread for one second before the order is re-read for the reply.
			System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));

			var order = PluginContext.Operations.TryGetOrderById(orderId);

			// The re-read order is returned under "Guest", and CardExist is always true.
			var result = new
			{
				Status = "200",
				OrderId = orderId,
				Guest = order,
				CardExist = true
			}.ToJson();

			WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(result));
		}

		void GetPaymentTypes(Socket clientSocket)
		{
			var paymentTypes = PluginContext.Operations.GetPaymentTypes();
			var body = paymentTypes.ToJson();
			// Serializes every payment type the API returns, without filtering.
			WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(body));
		}

		void GetBonusLimits(Socket clientSocket, Guid orderId)
		{
			// SingleOrDefault throws if two orders share the id, and that exception is not caught
			// here.
			var order = PluginContext.Operations.GetOrders().SingleOrDefault(x => x.Id == orderId);
			if (order == null)
			{
				WebServer.WebServerEngine.Send_NotFound(clientSocket, $"Order '{orderId}' not found.");
				return;
			}

			var limits = GetPaymentLimitOld(order);

			// "Reqult" is the JSON key as written and holds the flat limits object built by
			// GetPaymentLimitOld.
			var result = new
			{
				Status = "200",
				OrderId = orderId.ToString(),
				Order = order,
				Reqult = limits,
				CardExist = true
			};

			string body = result.ToJson();
			WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(body));
		}

		/// <summary>
		/// Same printing flow as OrderToBill, but errors are plain strings and no limits are
		/// queried. The re-read uses Single, so it throws if the order is gone by then.
		/// </summary>
		void SetOrderToBill(Socket clientSocket, Guid orderId)
		{
			var credentials = PluginContext.Credentials;
			var order = PluginContext.Operations.GetOrders().SingleOrDefault(x => x.Id == orderId);

			if (order != null && order.Status == OrderStatus.Bill)
			{
				WebServer.WebServerEngine.Send_BadRequest(clientSocket, $"Order '{orderId}' status is already bill.");
				return;

			}

			if (order != null)
			{
				var items = order.Items.OfType<IOrderCookingItem>().Where(i => i.Status == OrderItemStatus.NotPrinted).ToList();
				if (items.Any())
					PluginContext.Operations.PrintOrderItems(credentials, order, items);
				PluginContext.Operations.PrintBillCheque(credentials, order, PrinterSelectionMode.None);
				order = PluginContext.Operations.GetOrders().Single(x => x.Id == orderId);

				WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(
					new
					{
						Status = "200",
						OrderId = orderId,
						Guest = order,
						CardExist = true
					}.ToJson()));
			}
			else
			{
				WebServer.WebServerEngine.Send_NotFound(clientSocket, $"Order '{orderId}' not found.");
			}
		}

		/// <summary>
		/// Never lets an exception escape. Each known failure becomes an Error status with the
		/// exception type name in Error and its message in ErrorMessage.
		/// </summary>
		private TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit> GetPaymentLimit(Guid orderId, Guid walletId)
		{
			try
			{
				var paymentLimit = PluginContext.PaymentClient.GetPaymentLimit(orderId, walletId);
				return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
				{
					Status = RestSharp.ResponseStatus.Completed,
					Result = paymentLimit
				};
			}
			catch (AuthenticationException ex)
			{
				return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
				{
					Status = RestSharp.ResponseStatus.Error,
					Error = nameof(AuthenticationException),
					ErrorMessage = ex.Message
				};
			}
			catch (Clients.IikoCard.Pos.Exceptions.WalletIdNotFoundException ex)
			{
				return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
				{
					Status = RestSharp.ResponseStatus.Error,
					Error = nameof(Clients.IikoCard.Pos.Exceptions.WalletIdNotFoundException),
					ErrorMessage = ex.Message
				};
			}
			catch (Clients.IikoCard.Pos.Exceptions.PaymentLimitNotFoundException ex)
			{
				return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
				{
					Status = RestSharp.ResponseStatus.Error,
					Error = nameof(Clients.IikoCard.Pos.Exceptions.PaymentLimitNotFoundException),
					ErrorMessage = ex.Message
				};
			}
			catch (Exception ex)
			{
				// Other exceptions are logged, except EntityAlreadyInUseException, which is
				// returned without logging.
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
					Log.Error(ex, ex.Message);
				return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
				{
					Status = RestSharp.ResponseStatus.Error,
					Error = ex.GetType().Name,
					ErrorMessage = ex.Message
				};
			}
		}

		/// <summary>
		/// Builds one flat object. Status, Message, MaxSum and MinSum describe the main wallet, and
		/// the *Result fields describe the deposit wallet. Example: main limit MaxSum 150 with no
		/// deposit limit gives Status 200, MaxSum 150, StatusResult 404, MaxSumResult 0.
		/// </summary>
		private object GetPaymentLimitOld(IOrder order)
		{
			int status, codeResult;
			string message, messageResult;
			decimal maxSum, maxSumResult, minSum, minSumResult;

			try
			{
				// Orders that are neither Bill nor Closed are not queried at all, and both halves
				// get code 505 with zero sums.
				if (order.Status != OrderStatus.Bill && order.Status != OrderStatus.Closed)
				{
					status = 505;
					minSum = minSumResult = maxSum = maxSumResult = 0;
					codeResult = 505;
					message = messageResult = "Невозможно получить бонусные лимиты так как заказ не 'Пречек'";
				}
				else
				{
					// Blocks the calling thread for one second on every Bill or Closed order
					// before the two limit queries run.
					System.Threading.Thread.Sleep(1000);

					var paymentLimit = PluginContext.PaymentClient.GetPaymentLimit(order.Id, PluginContext.PosConfig.WalletId);
					var paymentLimitCounted = PluginContext.PaymentClient.GetPaymentLimit(order.Id, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

					if (paymentLimit == null)
					{
						maxSum = minSum = 0;
						status = 404;
						message = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
					}
					else
					{
						maxSum = paymentLimit.MaxSum;
						minSum = paymentLimit.MinSum;
						status = 200;
						message = "Бонусные лимиты получены успешно";
					}

					if (paymentLimitCounted == null)
					{
						maxSumResult = minSumResult = 0;
						codeResult = 404;
						messageResult = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
					}
					else
					{
						maxSumResult = paymentLimitCounted.MaxSum;
						minSumResult = paymentLimitCounted.MinSum;
						codeResult = 200;
						messageResult = "Бонусные лимиты получены успешно";
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, ex.Message);
				// Any exception in either query makes both halves 400 with zero sums, so a partial
				// success is discarded.
				codeResult = status = 400;
				message = messageResult = ex.Message;
				minSumResult = minSum = maxSum = maxSumResult = 0;
			}

			return new
			{
				Status = status,
				StatusResult = codeResult,
				Message = message,
				MessageResult = messageResult,
				MaxSum = maxSum,
				MaxSumResult = maxSumResult,
				MinSum = minSum,
				MinSumResult = minSumResult
			};
		}
	}

	/// <summary>
	/// Base reply shape. Status defaults to Completed, and a null Error or ErrorMessage is left out
	/// of the JSON. Error can only be set inside this assembly.
	/// </summary>
	public class TemplateResponce
	{
		public TemplateResponce() { }

		[JsonProperty("ErrorMessage", NullValueHandling = NullValueHandling.Ignore)]
		public string ErrorMessage { get; set; }

		[JsonProperty("Error", NullValueHandling = NullValueHandling.Ignore)]
		public string Error { get; internal set; }

		[JsonProperty("Status")]
		public RestSharp.ResponseStatus Status { get; set; } = RestSharp.ResponseStatus.Completed;
	}

	/// <summary>
	/// Adds a Result payload, which is left out of the JSON when null.
	/// </summary>
	public class TemplateResponce<T> : TemplateResponce where T : class
	{
		[JsonProperty("Result", NullValueHandling = NullValueHandling.Ignore)]
		public T Result { get; set; }
	}

	/// <summary>
	/// Carries both wallet limits plus the order as it stood after bill printing.
	/// </summary>
	public class OrderToBillResult : OrderPaymentLimit
	{
		[JsonProperty("Order")]
		public IOrder Order { get; set; }
	}

	public class OrderPaymentLimit
	{
		[JsonProperty("PaymentLimit")]
		public TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit> PaymentLimit { get; set; }

		[JsonProperty("DepositPaymentLimit")]
		public TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit> DepositPaymentLimit { get; set; }
	}

	/// <summary>
	/// Order has no JsonProperty attribute, so Json.NET writes it under its property name, "Order".
	/// DepositPaymentLimit is never filled by BonusesSpend.
	/// </summary>
	public class BonusesSpendData : OrderPaymentLimit
	{
		public IOrder Order { get; set; }
	}
}
