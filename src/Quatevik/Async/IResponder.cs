/*
 * Resolve-or-reject callbacks in a plain form and a generic form, where the generic Resolve
 * carries a T value.
 */
using System;



 

namespace Quatevik.Async

{
    public interface IResponder

    {

        void Resolve();



        void Reject(Exception error);

    }



    public interface IResponder<T>

    {

        void Resolve(T value);



        void Reject(Exception error);

    }

}
