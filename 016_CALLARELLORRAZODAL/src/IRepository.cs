using System.Collections.Generic;

namespace CALLAREL.Data
{
    /// <summary>
    /// A repository of models of type T kept through the data context TContext. The forms that take
    /// a context only stage the change in it (the caller saves); the others open and save their own.
    /// </summary>
    public interface IRepository<T, TContext>
    {
        IEnumerable<T> SelectAll();
        T SelectById(object id);

        void Add(T item);
        void Add(T item, TContext context);
        void Edit(T item);
        void Edit(T item, TContext context);
        void Delete(T item);
        void Delete(T item, TContext context);
    }
}
