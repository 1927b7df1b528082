// The example host: plays iikoFront for the plugin. It seeds the front and the service stand-ins from
// <front folder>/data.json, starts the plugin through the SDK stand-in's loader, then reads commands
// from standard input, one per line, and prints what the front shows. Logs go to standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Clients.Certificates.Services;
using Clients.Payload.Services;
using Clients.SailPlay.Services;
using Autofac;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Plugin.App.EventsHandlers;
using Plugin.App.Helpers;
using Plugin.Sdk.Hosting;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Host;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using YandexPay.Sdk.Interfaces;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Reads the front folder from the first argument, or "front" resolved against the current
        /// directory, and seeds the front from its data.json. It then starts the plugin and runs
        /// one command per input line until "stop" or the end of input. The plugin is always
        /// stopped before returning 0.
        /// </summary>
        public static int Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "front");
            var front = new Front(Console.WriteLine);
            // Seeding comes before the loader starts the plugin, so products, payment types and
            // service stores already hold their data when the plugin starts.
            Seed(front, JObject.Parse(File.ReadAllText(Path.Combine(folder, "data.json"))));

            // The minimum level is Information, so Debug messages from the services (such as the
            // guest screen context update) are not printed.
            var logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Sink(new ErrorSink()).CreateLogger();
            // Plugin configuration files are looked up in the Configs subfolder of the same front
            // folder.
            var loader = new PluginLoader(front, Path.Combine(folder, "Configs"), logger);
            loader.Start<Plugin.FrontPlugin>();
            Console.WriteLine($"[host] плагин запущен, создано: {string.Join(", ", loader.Precreated.Select(x => x.GetType().Name))}");

            string line;
            // A null from ReadLine means the input has ended; the loop then ends just as it does
            // on "stop".
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with "#" are skipped before the echo, so they
                // never appear in the output.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine($"> {line}");
                // Only the first space separates command from arguments: "payment Cash 150.50"
                // gives command "payment" and rest "Cash 150.50".
                var parts = line.Split(new[] { ' ' }, 2);
                var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                // "stop" leaves the loop instead of going to Run, so loader.Stop below still runs.
                if (parts[0] == "stop") break;
                try
                {
                    Run(front, loader, parts[0], rest);
                }
                catch (Exception e)
                {
                    // Any exception thrown by a command, such as First finding no matching product
                    // or payment type, is printed here and the loop goes on with the next line.
                    Console.WriteLine($"[host] {e.GetType().Name}: {e.Message}");
                }
            }

            loader.Stop();
            Console.WriteLine("[host] плагин остановлен");
            return 0;
        }

        /// <summary>
        /// Runs one command against the front's current order, taken once before the switch; "open"
        /// and "delivery" replace it with the order they open. Arguments are split on spaces with
        /// empty entries dropped, while some commands use the untouched rest string instead.
        /// </summary>
        private static void Run(Front front, PluginLoader loader, string command, string rest)
        {
            var args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // This can be null before any order is opened; PrintOrder then prints nothing, and
            // commands that read the order's members throw.
            var order = front.CurrentOrder;
            switch (command)
            {
                case "open":
                    order = front.OpenOrder();
                    AddProducts(front, order, args);
                    PrintOrder(front, loader, order);
                    break;
                case "delivery":
                    // The first argument is the delivery guest's phone, and the remaining
                    // arguments are product numbers in the same form "add" takes.
                    order = front.OpenOrder(new DeliveryOrder { CustomerClient = new Client { Name = "Гость доставки", Phone = args[0] } });
                    AddProducts(front, order, args.Skip(1));
                    PrintOrder(front, loader, order);
                    break;
                case "add":
                    AddProducts(front, order, args);
                    PrintOrder(front, loader, order);
                    break;
                case "scan":
                    front.ScanBarcode(rest);
                    PrintOrder(front, loader, order);
                    break;
                case "edit":
                    front.ShowScreen(new OrderEditScreen(order));
                    PrintOrder(front, loader, order);
                    break;
                case "topay":
                    front.GoToPayment(order);
                    PrintOrder(front, loader, order);
                    break;
                case "payment":
                    // The payment type matches either by name or by system key. The amount is
                    // parsed with the invariant culture, so "150.50" means 150.5 whatever the
                    // machine's locale.
                    var type = front.PaymentTypes.First(t => t.Name == args[0] || t.SystemKey == args[0]);
                    front.AddPaymentByHand(order, type, decimal.Parse(args[1], CultureInfo.InvariantCulture));
                    PrintOrder(front, loader, order);
                    break;
                case "delete-payment":
                    // Payment positions are 1-based as the user counts them: "delete-payment 1"
                    // removes PaymentList[0]. A number past the end throws, and Main prints that
                    // error.
                    front.DeletePaymentItem(order.PaymentList[int.Parse(args[0]) - 1], order, front.Credentials);
                    PrintOrder(front, loader, order);
                    break;
                case "process":
                    front.ProcessPayment(order, order.PaymentList[int.Parse(args[0]) - 1]);
                    PrintOrder(front, loader, order);
                    break;
                case "return":
                    front.ReturnOrder(order);
                    PrintOrder(front, loader, order);
                    break;
                case "certificate":
                    // As the certificate screen adds a certificate: found by code and CVC, applied, payment on.
                    var certificates = loader.Container.Resolve<ICertificateService>();
                    // The first argument is the certificate code and the second the CVC; a null
                    // result prints a message and leaves the order unchanged.
                    var certificate = certificates.SearchCertificate(args[0], args[1]);
                    if (certificate == null)
                    {
                        Console.WriteLine($"[certificates] сертификат {args[0]} не найден");
                        break;
                    }
                    certificates.ApplyCertificateToOrder(order, certificate);
                    certificates.EnableCertificatePayment(order);
                    PrintOrder(front, loader, order);
                    break;
                case "balance":
                    // Single throws when no certificate, or more than one, has this code; Main
                    // reports it.
                    var record = CertificatesStore.GetCertificates().Single(c => c.Code == rest);
                    Console.WriteLine($"[certificates] сертификат {record.Code}: баланс {record.Balance}; "
                                      + string.Join(", ", CertificatesStore.GetHolds().Where(h => h.Parts.Any(p => p.CertificateId == record.Id)).Select(h => $"холд {h.Amount} {h.Status}")));
                    break;
                case "reopen":
                    front.Reopen(order);
                    PrintOrder(front, loader, order);
                    break;
                case "purchase":
                    // The purchase is looked up under the number OrderNumSailPlayHelper builds
                    // from the order's id and number, the same helper OrderSplitService uses with
                    // the parent's id and number.
                    var purchase = SailPlayStore.FindPurchase(OrderNumSailPlayHelper.GetOrderNum(order.Id, order.Number));
                    Console.WriteLine(purchase == null
                        ? $"[sailplay] покупки заказа {order.Number} нет"
                        : $"[sailplay] покупка {purchase.OrderNum}: состояние {purchase.State}, списано {purchase.PointsSpent}, начислено {purchase.PointsEarned}, "
                          + string.Join(", ", purchase.Positions.Select(p => $"{p.Sku} x{p.Quantity} {p.NewPrice}")));
                    break;
                case "pay":
                    front.Pay(order);
                    PrintOrder(front, loader, order);
                    break;
                case "answer":
                    // This only adds the text to the view manager's Answers queue; no order is
                    // printed.
                    front.ViewManager.Answers.Enqueue(rest);
                    break;
                case "com":
                    // "{order}" stands for the current order's id.
                    loader.Precreated.OfType<CashierlessPaymentHandler>().Single().CashierlessPaymentScanned(rest.Replace("{order}", order?.Id.ToString()));
                    // The last order in the front is printed rather than the captured one, so an
                    // order opened by the handler is the one shown.
                    PrintOrder(front, loader, front.Orders.Last());
                    break;
                case "wait":
                    // The argument is a sleep time in milliseconds.
                    System.Threading.Thread.Sleep(int.Parse(args[0]));
                    break;
                case "order":
                    PrintOrder(front, loader, order);
                    break;
                case "guest":
                    var user = SailPlayStore.GetUser(Clients.SailPlay.Params.UserIdParam.Phone, rest, false);
                    Console.WriteLine(user.Status == Clients.SailPlay.Enums.ResponceStatus.Ok
                        ? $"[sailplay] гость {user.Phone}, карта {user.OriginUserId}, баллы {user.Points.Confirmed} (+{user.Points.Unconfirmed}), теги: {string.Join(", ", user.Tags)}"
                        : $"[sailplay] гость {rest} не найден");
                    break;
                default:
                    Console.WriteLine($"[host] неизвестная команда {command}");
                    break;
            }
        }

        /// <summary>
        /// Each token is a product number, optionally followed by '+'-joined modifier numbers:
        /// "900+901+902" adds product 900 with modifiers 901 and 902. Every number is matched by
        /// First on Product.Number, so an unknown number throws after earlier tokens have already
        /// been added.
        /// </summary>
        private static void AddProducts(Front front, Order order, IEnumerable<string> numbers)
        {
            // "900+901": product 900 with the modifier 901.
            foreach (var numbers2 in numbers.Select(n => n.Split('+')))
            {
                var item = front.AddProduct(order, front.Products.First(p => p.Number == numbers2[0]));
                item.Modifiers.AddRange(numbers2.Skip(1).Select(n => new ModifierItem { Product = front.Products.First(p => p.Number == n) }));
            }
        }

        /// <summary>
        /// Prints the order header with its first matching client, the non-deleted product items,
        /// then discounts, payments, promocodes and any payment session payload, and ends with the
        /// total. A null order prints nothing.
        /// </summary>
        private static void PrintOrder(Front front, PluginLoader loader, Order order)
        {
            if (order == null) return;
            // The guest shown is the first client in the front whose id is among the order's
            // CustomerIds; with none, "нет" is printed.
            var client = front.Clients.FirstOrDefault(c => order.CustomerIds.Contains(c.Id));
            Console.WriteLine($"[order {order.Number}] {order.Id} {order.Status}, гость: {(client == null ? "нет" : $"{client.Name} {client.Phone} {client.CardNumber}")}");
            foreach (var item in order.ItemList.OfType<ProductItem>().Where(i => !i.Deleted))
                Console.WriteLine($"  {item.Product.Number} {item.Product.Name}{string.Concat(item.Modifiers.Select(m => " + " + m.Product.Name))} x{item.Amount} = {item.ResultSum}");
            foreach (var discount in order.Discounts)
                Console.WriteLine($"  скидка {discount.Discount.DiscountType.Name}: {discount.DiscountSum}");
            foreach (var payment in order.PaymentList)
                Console.WriteLine($"  оплата {payment.Type.Name}: {payment.Sum} ({payment.Status})");
            var promocodes = loader.Container.Resolve<IOrderPromocodeService>().GetPromocodes(order);
            if (promocodes.Count > 0) Console.WriteLine($"  промокоды: {string.Join(", ", promocodes)}");
            var session = loader.Container.Resolve<IYPayService>().GetSession(order.Id);
            if (session != null) Console.WriteLine($"  сессия Яндекс Пэй: {session.CpqrPayload}");
            Console.WriteLine($"  итого {order.ResultSum}");
        }

        /// <summary>
        /// Fills the front and the service stores from data.json. Any missing array section becomes
        /// an empty array, so an empty object seeds nothing. A missing "sailPlay" section passes
        /// null to SailPlayStore.Seed.
        /// </summary>
        private static void Seed(Front front, JObject data)
        {
            // One section is created, and every seeded product is attached to it.
            var section = new Entity("Зал");
            front.Sections.Add(section);
            // Groups are built field by field because ProductGroup takes the front in its
            // constructor; the other sections are deserialized directly.
            foreach (var group in data["groups"] ?? new JArray())
                front.Groups.Add(new ProductGroup(front) { Id = (Guid)group["id"], Name = (string)group["name"], Number = (string)group["number"] });
            foreach (var product in (data["products"] ?? new JArray()).ToObject<List<Product>>())
            {
                product.Sections.Add(section);
                front.Products.Add(product);
            }
            front.PaymentTypes.AddRange((data["paymentTypes"] ?? new JArray()).ToObject<List<PaymentType>>());
            front.DiscountTypes.AddRange((data["discountTypes"] ?? new JArray()).ToObject<List<DiscountType>>());
            SailPlayStore.Seed(data["sailPlay"]?.ToObject<SailPlaySeed>());
            CertificatesStore.Seed((data["certificates"] ?? new JArray()).ToObject<List<CertificateRecord>>());
            PayloadStore.Seed((data["payloads"] ?? new JArray()).ToObject<List<PayloadRecord>>());
        }

        /// <summary>
        /// Sends log events to standard error, so standard output carries only the front and host
        /// lines. An event's exception adds its message, but not its stack trace.
        /// </summary>
        private sealed class ErrorSink : ILogEventSink
        {
            public void Emit(LogEvent logEvent) =>
                Console.Error.WriteLine($"[log {logEvent.Level}] {logEvent.RenderMessage()}{(logEvent.Exception == null ? "" : " " + logEvent.Exception.Message)}");
        }
    }
}
