/*
 * Holds plain transport models for kitchen products, modifiers, tables, serve responses, messages
 * and order types, along with equality comparers for products, modifiers and tables. Product keeps
 * the first status it is given next to its current status, and logs each assignment through
 * PluginContext.Log. The comparers set which fields count when two snapshots are compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models;
using Resto.Front.Api;

namespace Get.Front.Plugins.SousChef.Transport
{
    public class Product
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Decimal Amount { get; set; }
        public string CookingTime { get; set; }
        public string BackgroundColor { get; set; }
        public string FontColor { get; set; }
        public string Comment { get; set; }
        public string CommentFontColor { get; set; }
        public string CommentBackgroundColor { get; set; }
        public List<Modifier> Modifiers { get; set; }
        private Guid _initialStatus { get; set; }
        private Guid _status { get; set; }

        /// <summary>
        /// The first assignment, while the current status is empty, sets both the initial and
        /// current status. After that, assigning the initial value again is ignored with a warning.
        /// For example, A then B then A leaves the status at B, and a later C sets it to C.
        /// Assigning Guid.Empty first keeps the status empty, so the next assignment initializes
        /// again.
        /// </summary>
        public Guid Status
        {
            get {return _status;}
            set
            {
                if (_status == Guid.Empty)
                {
                    _initialStatus = value;
                    _status = value;
                    PluginContext.Log.Info($"Initiating status of product with id {Id}({Name})");
                    return;
                }
                if (_status != Guid.Empty && value == _initialStatus)
                {
                    PluginContext.Log.Warn($"Trying to reset status of product with id {Id}({Name}): {Environment.StackTrace}");
                    return;
                }
                _status = value;
                PluginContext.Log.Info($"Product with Id: {Id}({Name}) new status: {_status}.");
            }
        }
        public List<Guid> Statuses { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Both the initial and current statuses must match, so two products now at B are not equal
        /// if one started at A and the other at B.
        /// </summary>
        public static bool StatusEquals(Product first, Product second)
        {
            return first._initialStatus.Equals(second._initialStatus) && first._status.Equals(second._status);
        }

        /// <summary>
        /// Becomes true once a value other than the initial one has been accepted by the Status
        /// setter.
        /// </summary>
        public static bool StatusChanged(Product product)
        {
            return !product._initialStatus.Equals(product._status);
        }
    }

    public class Modifier
    {
        public string Name { get; set; }
        public string BackgroundColor { get; set; }
        public string FontColor { get; set; }
        public decimal Amount { get; set; }
        public bool AllowHiding { get; set; }
    }

    public class Table
    {
        public string Number { get; set; }
    }

    public class ServeResponse
    {
        public Guid Id { get; set; }
        public List<Guid> Products { get; set; }
        public Guid SourceStatus { get; set; }
    }

    public class MessageRequest
    {
        public string Message { get; set; }
        public int Level { get; set; }
    }

    public class OrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public ColorRecord ColorsSettings { get; set; }
    }

    public class ProductComparer : IEqualityComparer<Product>
    {
        /// <summary>
        /// Compares Id, Amount, Status and Modifiers in that order, stopping at the first mismatch.
        /// Modifiers must match in order under ModifierComparer. Name, comments and colors are
        /// ignored. Hashing only on Id stays consistent with this because equal products share an
        /// Id.
        /// </summary>
        bool IEqualityComparer<Product>.Equals(Product x, Product y)
        {
            if (x.Id.Equals(y.Id))
            {
                if (x.Amount.Equals(y.Amount))
                {
                    if(x.Status.Equals(y.Status))
                    {
                        return x.Modifiers.SequenceEqual(y.Modifiers, new ModifierComparer());
                    }
                }
            }

            return false;
        }

        int IEqualityComparer<Product>.GetHashCode(Product obj)
        {
            return obj.Id.GetHashCode();
        }
    }

    public class ModifierComparer : IEqualityComparer<Modifier>
    {
        /// <summary>
        /// Uses only Name, with a case-sensitive ordinal match, and Amount. Colors and AllowHiding
        /// do not affect equality, and the hash on Name agrees with this.
        /// </summary>
        bool IEqualityComparer<Modifier>.Equals(Modifier x, Modifier y)
        {
            if (x.Name.Equals(y.Name))
            {
                if (x.Amount.Equals(y.Amount))
                {
                    return true;
                }
            }

            return false;
        }

        int IEqualityComparer<Modifier>.GetHashCode(Modifier obj)
        {
            return obj.Name.GetHashCode();
        }
    }

    public class TableComparer : IEqualityComparer<Table>
    {
        bool IEqualityComparer<Table>.Equals(Table x, Table y)
        {
            // Tables are equal when their Number strings match exactly, and the hash uses the same
            // string.
            return x.Number.Equals(y.Number);
        }

        int IEqualityComparer<Table>.GetHashCode(Table obj)
        {
            return obj.Number.GetHashCode();
        }
    }
}
