/*
 * Holds the kitchen display's view of one order: its number, waiter, guests, comment, tables, and
 * products with their colors and cooking statuses. Setters raise OrderInfoChanged only when a
 * value really differs. The kitchen-ticket constructor reads the base order through
 * PluginContext.Operations, filters the ticket's items and builds products with
 * ConstructProductList. When a previous OrderInfo is given, products already on it are reused so
 * their chosen status survives a refresh. The static helpers compare product and table sets and
 * detect status changes, so callers can decide whether an update must be pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.Plugins.SousChef.Properties;
using Get.Front.Plugins.SousChef.Services;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;

namespace Get.Front.Plugins.SousChef.Transport
{
	public class OrderInfo
	{
		private string _waiter;

		private Product[] _products;

		private Table[] _tables;

		private int _guests;

		private Guid? _type;

		private string _comment;

		/// <summary>
		/// Modifiers whose name contains this separator get AllowHiding set.
		/// </summary>
		private readonly string _modifierSeparator = Settings.Default.checkModifireseparator;

		public Guid Id { get; set; }

		public int Number { get; set; }

		public string BackgroundColor { get; set; }

		public string FontColor { get; set; }

		public string Comment
		{
			get
			{
				return _comment;
			}
			set
			{
				// string.Equals treats two nulls as equal, so null to null raises nothing, while
				// null to empty counts as a change and fires the event.
				if (!string.Equals(_comment, value))
				{
					_comment = value;
					this.OrderInfoChanged?.Invoke(this, new OrderInfoChangedEventArgs(this));
					PluginContext.Log.Info($"Comment for order #{Number}({Id}) changed.");
				}
			}
		}

		public string CommentFontColor { get; set; }

		public string CommentBackgroundColor { get; set; }

		public string DefaultProductBackgroundColor { get; set; }

		public string Waiter
		{
			get
			{
				return _waiter;
			}
			set
			{
				if (!string.Equals(_waiter, value))
				{
					_waiter = value;
					this.OrderInfoChanged?.Invoke(this, new OrderInfoChangedEventArgs(this));
					PluginContext.Log.Info($"Waiter for order #{Number}({Id}) changed.");
				}
			}
		}

		/// <summary>
		/// Works like the other tracked setters but writes no log line.
		/// </summary>
		public Guid? OrderType
		{
			get
			{
				return _type;
			}
			set
			{
				// Nullable equality: null against null is equal, and null against a Guid is a
				// change.
				if (_type == value)
				{
					return;
				}
				_type = value;
				this.OrderInfoChanged?.Invoke(this, new OrderInfoChangedEventArgs(this));
			}
		}

		public string OpenTime { get; set; }

		public int Guests
		{
			get
			{
				return _guests;
			}
			set
			{
				if (_guests != value)
				{
					_guests = value;
					this.OrderInfoChanged?.Invoke(this, new OrderInfoChangedEventArgs(this));
					PluginContext.Log.Info($"Guests for order #{Number}({Id}) changed.");
				}
			}
		}

		public Product[] Products
		{
			get
			{
				return _products;
			}
			set
			{
				// Compares old and new in both directions with ProductComparer and returns
				// silently when neither side has an extra product. For example, {A,B} replaced by
				// {B,A} keeps the old array. On the first assignment, while _products is still
				// null, this check is skipped.
				if (_products != null)
				{
					Product[] removedProducts = _products.Except(value, new ProductComparer()).ToArray();
					if (!value.Except(_products, new ProductComparer()).ToArray().Any() && !removedProducts.Any())
					{
						return;
					}
				}
				// Reference check: when the incoming array is the very same instance, nothing is
				// stored and no event fires.
				if (_products == value)
				{
					PluginContext.Log.Info($"Products for order #{Number}({Id}) NOT changed, return");
					return;
				}
				_products = value;
				this.OrderInfoChanged?.Invoke(this, new OrderInfoChangedEventArgs(this));
				PluginContext.Log.Info($"Products for order #{Number}({Id}) changed.");
			}
		}

		public Table[] Tables
		{
			get
			{
				return _tables;
			}
			set
			{
				// Symmetric difference under TableComparer, so only membership matters and not
				// order. For example, {1,2} replaced by {2,1} is empty and leaves the field and
				// event untouched.
				if (_tables.Except(value, new TableComparer()).ToArray().Union(value.Except(_tables, new TableComparer()).ToArray())
					.ToArray()
					.Any())
				{
					_tables = value;
					this.OrderInfoChanged?.Invoke(this, new OrderInfoChangedEventArgs(this));
					PluginContext.Log.Info($"Tables for order #{Number}({Id}) changed.");
				}
			}
		}

		/// <summary>
		/// Each tracked setter raises this with args wrapping this instance. The kitchen-ticket
		/// constructor attaches WServer.NotifyUpdate to it after building successfully.
		/// </summary>
		public event EventHandler<OrderInfoChangedEventArgs> OrderInfoChanged;

		/// <summary>
		/// Parameter names match the property names so Json.NET can bind them. Values go straight
		/// into the backing fields, so no event fires while rebuilding. The arrays are copied, so
		/// the caller's arrays stay separate from this instance.
		/// </summary>
		[JsonConstructor]
		public OrderInfo(Guid Id, int Number, string Comment, string Waiter, Guid? OrderType, string OpenTime, int Guests, Product[] Products, Table[] Tables)
		{
			this.Id = Id;
			this.Number = Number;
			_comment = Comment;
			_waiter = Waiter;
			_type = OrderType;
			this.OpenTime = OpenTime;
			_guests = Guests;
			_products = Products.ToArray();
			_tables = Tables.ToArray();
		}

		/// <summary>
		/// Builds the display record from a kitchen ticket. When currentInfo is given, products
		/// already on it keep their chosen cooking status, so a refresh does not reset the display.
		/// itemsToExclude holds order item Ids.
		/// </summary>
		public OrderInfo(IKitchenOrder kitchenOrder, string source, OrderInfo currentInfo = null, List<Guid> itemsToExclude = null)
		{
			_modifierSeparator = Settings.Default.checkModifireseparator;
			try
			{
				// A null exclusion list means nothing is excluded.
				itemsToExclude = itemsToExclude ?? new List<Guid>();
				// If the base order can't be found, construction ends early. The instance keeps
				// Guid.Empty, null products and tables, and no NotifyUpdate subscription.
				IOrder order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
				if (order == null)
				{
					return;
				}
				// The Id is the kitchen ticket's Id, not the base order's Id.
				Id = kitchenOrder.Id;
				// Set through the property, but the event has no subscribers yet, so this only
				// stores the value.
				OrderType = order.OrderType?.Id;
				Number = order.Number;
				// The palette lookup may yield null, in which case every color stays null.
				BackgroundColor = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(OrderType)?.BackgroundColor;
				FontColor = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(OrderType)?.FontColor;
				CommentFontColor = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(OrderType)?.CommentFontColor;
				CommentBackgroundColor = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(OrderType)?.CommentBackgroundColor;
				DefaultProductBackgroundColor = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(OrderType)?.DefaultProductBackgroundColor;
				// Delivery orders take the delivery comment and a fixed waiter label. Other orders
				// get an empty comment and the waiter's name. Both are written to the fields, so
				// no event fires.
				if (order is IDeliveryOrder)
				{
					_comment = (order as IDeliveryOrder).Comment;
					_waiter = "Доставка";
				}
				else
				{
					_comment = string.Empty;
					_waiter = order.Waiter.Name;
				}
				// "o" is the round-trip ISO 8601 format.
				OpenTime = order.OpenTime.ToString("o");
				_guests = order.EstimatedGuestsCount;
				// Keeps ticket items whose status has a non-negative numeric value, is not Served,
				// and is not deleted.
				List<IKitchenOrderCookingItem> kitchenProducts = kitchenOrder.Items.Where(p => (int)p.ProcessingStatus >= 0 && p.ProcessingStatus != KitchenOrderItemProcessingStatus.Served && !p.Deleted).ToList();
				// Logs the base item Ids of ticket items the filter dropped.
				if (kitchenProducts.Count != kitchenOrder.Items.Count)
				{
					PluginContext.Log.Warn("Kitchen order products Ids without correct status: " + string.Join("; ", from x in kitchenOrder.Items
						where !kitchenProducts.Any(y => y.Id == x.Id)
						select x.BaseOrderItemId));
				}
				// Order items are matched to kitchen items through BaseOrderItemId, and so is the
				// exclusion.
				List<IOrderProductItem> orderProducts = (from p in order.Items.OfType<IOrderProductItem>()
					where kitchenProducts.Any(kp => kp.BaseOrderItemId == p.Id && !itemsToExclude.Contains(kp.BaseOrderItemId))
					select p).ToList();
				// Order products are kept only if they match a kept ticket item that is not
				// excluded. The warning lists ticket items left without a product, such as
				// excluded ones.
				if (kitchenProducts.Count != orderProducts.Count)
				{
					PluginContext.Log.Warn("Kitchen order excluded products Ids to sent: " + string.Join("; ", from x in kitchenProducts
						where !orderProducts.Any(y => y.Id == x.BaseOrderItemId)
						select x.BaseOrderItemId));
				}
				// Product colors use the kitchen ticket's order type, while the order-level colors
				// above use the base order's type.
				List<Product> products = ConstructProductList(orderProducts, currentInfo, source, kitchenOrder.OrderType?.Id);
				List<Table> tables = new List<Table>();
				// Table numbers are carried as strings.
				foreach (ITable table in order.Tables)
				{
					tables.Add(new Table
					{
						Number = table.Number.ToString()
					});
				}
				_products = products.ToArray();
				_tables = tables.ToArray();
				// The subscription is added only at the end of a successful build, so later setter
				// changes notify the server.
				OrderInfoChanged += WServer.NotifyUpdate;
			}
			catch (Exception ex)
			{
				// Logged and rethrown, so the caller still receives the failure.
				PluginContext.Log.Error("Error in OrderInfo constructing", ex);
				throw;
			}
		}

		/// <summary>
		/// Turns each order product into a display Product. Statuses come from StatusesSettings,
		/// looked up by the product's kitchen Id.
		/// </summary>
		private List<Product> ConstructProductList(List<IOrderProductItem> orderProducts, OrderInfo currentOrder, string source, Guid? orderTypeId)
		{
			List<Product> products = new List<Product>();
			try
			{
				foreach (IOrderProductItem position in orderProducts)
				{
					Product product = new Product
					{
						Id = position.Id,
						Name = position.Product.Name,
						Amount = position.Amount,
						CookingTime = position.CookingTime.ToString(),
						Statuses = StatusesSettings.GetStatesByCategory(position.Kitchen?.Id),
						IsDeleted = position.Deleted
					};
					// A product with no configured statuses is left out of the list completely.
					// The logged Status is still its default value at this point.
					if (!product.Statuses.Any())
					{
						PluginContext.Log.Warn($"Product without status {product.Name}({product.Id}) kitchen {((position.Kitchen == null) ? "is null" : $"{position.Kitchen.Name}({position.Kitchen.Id})")}: {JsonConvert.SerializeObject(product.Status)}");
						continue;
					}
					string fontColor;
					string backgroundColor;
					if (currentOrder == null)
					{
						// With no previous record, each product starts at its first configured
						// status.
						product.Status = product.Statuses.First();
					}
					else
					{
						// Matches by order item Id. A match reuses the previous Product object
						// itself, so its status, colors, name and comment carry over, and only
						// amount and modifiers are updated. Because the object is shared,
						// currentOrder's copy is changed too.
						Product existingProduct = currentOrder.Products.FirstOrDefault(p => p.Id == position.Id);
						if (existingProduct != null)
						{
							if (existingProduct.Amount != position.Amount)
							{
								existingProduct.Amount = position.Amount;
							}
							foreach (IOrderModifierItem modifier in position.AssignedModifiers)
							{
								// Existing modifiers are matched by name only.
								Modifier existingModifier = existingProduct.Modifiers.FirstOrDefault(x => x.Name == modifier.Product.Name);
								if (existingModifier != null)
								{
									// Both branches end with the modifier holding the order's
									// current amount.
									existingModifier.Amount = ((existingModifier.Amount != modifier.Amount) ? modifier.Amount : existingModifier.Amount);
									continue;
								}
								// ToArgb masked with 0xFFFFFF drops alpha and X6 prints the RGB in
								// hex. For example, ARGB 0xFF336699 becomes "#336699". Without a
								// product color, the palette default for the order type is used.
								string modifierFontColor = (modifier.Product.FontColor.HasValue ? $"#{modifier.Product.FontColor.Value.ToArgb() & 0xFFFFFF:X6}" : ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.ModifierFontColor);
								string modifierBackgroundColor = (modifier.Product.BackgroundColor.HasValue ? $"#{modifier.Product.BackgroundColor.Value.ToArgb() & 0xFFFFFF:X6}" : ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.ModifierBackgroundColor);
								if (Settings.Default.advancedLogging)
								{
									PluginContext.Log.Info("Colors modifier '" + modifier.Product.Name + "':\nFontColor:" + modifierFontColor + "\nBackgroundColor:" + modifierBackgroundColor);
								}
								Modifier newModifier = new Modifier
								{
									Name = modifier.Product.Name,
									Amount = modifier.Amount,
									FontColor = modifierFontColor,
									BackgroundColor = modifierBackgroundColor,
									AllowHiding = modifier.Product.Name.Contains(_modifierSeparator)
								};
								existingProduct.Modifiers.Add(newModifier);
							}
							// Drops modifiers whose name is no longer assigned to the position,
							// after any new ones were added above.
							existingProduct.Modifiers.RemoveAll(x => !position.AssignedModifiers.Any(m => m.Product.Name == x.Name));
							products.Add(existingProduct);
							continue;
						}
						// A product that is new in this refresh starts at its first status, like a
						// fresh build.
						product.Status = product.Statuses.First();
					}
					// Same color rule as for modifiers, with the product defaults from the palette
					// as the fallback.
					fontColor = (position.Product.FontColor.HasValue ? $"#{position.Product.FontColor.Value.ToArgb() & 0xFFFFFF:X6}" : ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.DefaultProductFontColor);
					backgroundColor = (position.Product.BackgroundColor.HasValue ? $"#{position.Product.BackgroundColor.Value.ToArgb() & 0xFFFFFF:X6}" : ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.DefaultProductBackgroundColor);
					if (Settings.Default.advancedLogging)
					{
						PluginContext.Log.Info("Colors position '" + position.Product.Name + "':\nFontColor:" + fontColor + "\nBackgroundColor:" + backgroundColor);
					}
					product.FontColor = fontColor;
					product.BackgroundColor = backgroundColor;
					// Without an order comment, Comment keeps the Product's own default.
					if (position.Comment != null)
					{
						product.Comment = position.Comment.Comment;
					}
					product.CommentFontColor = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.ProductCommentFontColor;
					product.CommentBackgroundColor = ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.ProductCommentBackgroundColor;
					// On this path the modifier list is always rebuilt from the order's current
					// modifiers.
					List<Modifier> modifiers = new List<Modifier>();
					foreach (IOrderModifierItem assignedModifier in position.AssignedModifiers)
					{
						string assignedFontColor = (assignedModifier.Product.FontColor.HasValue ? $"#{assignedModifier.Product.FontColor.Value.ToArgb() & 0xFFFFFF:X6}" : ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.ModifierFontColor);
						string assignedBackgroundColor = (assignedModifier.Product.BackgroundColor.HasValue ? $"#{assignedModifier.Product.BackgroundColor.Value.ToArgb() & 0xFFFFFF:X6}" : ColorsPalleteOrderTypes.GetColorsByOrderTypeIdOrDefault(orderTypeId)?.ModifierBackgroundColor);
						if (Settings.Default.advancedLogging)
						{
							PluginContext.Log.Info("Colors modifier '" + assignedModifier.Product.Name + "':\nFontColor:" + assignedFontColor + "\nBackgroundColor:" + assignedBackgroundColor);
						}
						Modifier modifierItem = new Modifier
						{
							Name = assignedModifier.Product.Name,
							Amount = assignedModifier.Amount,
							FontColor = assignedFontColor,
							BackgroundColor = assignedBackgroundColor,
							AllowHiding = assignedModifier.Product.Name.Contains(_modifierSeparator)
						};
						modifiers.Add(modifierItem);
					}
					product.Modifiers = modifiers;
					if (Settings.Default.advancedLogging)
					{
						// Ignoring reference loops keeps the log serializer from stopping on
						// cyclic references.
						PluginContext.Log.Info("Current product info: " + JsonConvert.SerializeObject(product, new JsonSerializerSettings
						{
							ReferenceLoopHandling = ReferenceLoopHandling.Ignore
						}));
					}
					products.Add(product);
				}
				return products;
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error("Got exception in ConstructProductList", ex);
				throw;
			}
		}

		/// <summary>
		/// Two nulls, or two empty collections, are equal. Null against empty is not equal, because
		/// the second check returns false.
		/// </summary>
		public static bool ProductsEquals(Product[] first, List<Product> second)
		{
			if ((first == null && second == null) || (first != null && second != null && first.Count() == 0 && second.Count() == 0))
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			bool allMatched = true;
			// Each item of the longer collection must find a match in the shorter one. When the
			// lengths are equal, the second is walked and searched in the first. One shorter item
			// may match several longer ones.
			bool firstIsLonger = first.Count() > second.Count();
			List<Product> firstBuffer = (firstIsLonger ? first.ToList() : second);
			List<Product> secondBuffer = (firstIsLonger ? second : first.ToList());
			foreach (Product item in firstBuffer)
			{
				// Most fields must be equal. Statuses and modifiers are checked one way only: the
				// candidate's set must be contained in the item's set. Product.StatusEquals is
				// also required.
				if (secondBuffer.FirstOrDefault(p => p.Id == item.Id && p.IsDeleted == item.IsDeleted && p.Status == item.Status && p.Statuses.All(s => item.Statuses.Contains(s)) && p.Amount == item.Amount && p.BackgroundColor == item.BackgroundColor && p.Comment == item.Comment && p.CommentBackgroundColor == item.CommentBackgroundColor && p.CommentFontColor == item.CommentFontColor && p.CookingTime == item.CookingTime && p.Name == item.Name && p.Modifiers.All(firstMod => item.Modifiers.FirstOrDefault(secondMod => firstMod.AllowHiding == secondMod.AllowHiding && firstMod.BackgroundColor == secondMod.BackgroundColor && firstMod.FontColor == secondMod.FontColor && firstMod.Amount == secondMod.Amount && firstMod.Name == secondMod.Name) != null) && Product.StatusEquals(item, p)) == null)
				{
					allMatched = false;
					break;
				}
			}
			return allMatched;
		}

		/// <summary>
		/// Tables are equal when every number in the longer collection appears in the shorter one.
		/// Nothing but Number is compared.
		/// </summary>
		private static bool TablesEquals(Table[] first, List<Table> second)
		{
			if ((first == null && second == null) || (first != null && second != null && first.Count() == 0 && second.Count() == 0))
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			bool firstIsLonger = first.Count() > second.Count();
			List<Table> firstBuffer = (firstIsLonger ? first.ToList() : second);
			List<Table> secondBuffer = (firstIsLonger ? second : first.ToList());
			return firstBuffer.All(ft => secondBuffer.FirstOrDefault(st => st.Number == ft.Number) != null);
		}

		/// <summary>
		/// Array overload that converts the second array to a list and reuses the list version.
		/// </summary>
		public static bool ProductsEquals(Product[] first, Product[] second)
		{
			return ProductsEquals(first, second.ToList());
		}

		public static bool TablesEquals(Table[] first, Table[] second)
		{
			return TablesEquals(first, second.ToList());
		}

		/// <summary>
		/// True as soon as any product reports Product.StatusChanged. An empty array gives false.
		/// </summary>
		public static bool StatusesChanged(Product[] products)
		{
			return !products.All(p => !Product.StatusChanged(p));
		}

		public static bool StatusesChanged(List<Product> products)
		{
			return !products.All(p => !Product.StatusChanged(p));
		}
	}
}
