// Stand-in for iikoOffice's entity store (the host program, not to be had): the entities the
// back-office plug-in reads, held in memory as the host registers them.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Data;
using Resto.Framework.Data;

namespace Resto.Framework.Data
{
    public abstract class PersistedEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
    }

    public class EntityManager
    {
        public static readonly EntityManager INSTANCE = new EntityManager();

        private readonly List<PersistedEntity> _entities = new List<PersistedEntity>();

        public void Register(PersistedEntity entity)
        {
            lock (_entities)
                _entities.Add(entity);
        }

        public List<T> GetAll<T>() where T : PersistedEntity
        {
            lock (_entities)
                return _entities.OfType<T>().ToList();
        }

        public List<T> GetAllNotDeleted<T>() where T : PersistedEntity
        {
            return GetAll<T>().Where(entity => !entity.Deleted).ToList();
        }
    }
}

namespace Resto.Data
{
    /// <summary>
    /// A name in the host's languages; this stand-in keeps the local one.
    /// </summary>
    public class LocalizableValue
    {
        public LocalizableValue(string local)
        {
            Local = local;
        }

        public string Local { get; }

        public override string ToString() => Local;
    }

    public class DepartmentEntity : PersistedEntity
    {
        public string Name { get; set; }
    }

    public class RestaurantSection : PersistedEntity
    {
        public LocalizableValue Name { get; set; }
        public string NameLocal => Name.ToString();
    }

    public class OrderType : PersistedEntity
    {
        public LocalizableValue Name { get; set; }
    }

    public class Product : PersistedEntity
    {
    }
}

namespace Resto.Common
{
    public class CompanySetup
    {
        public static readonly CompanySetup INSTANCE = new CompanySetup();

        public DepartmentEntity Department { get; set; }
    }
}
