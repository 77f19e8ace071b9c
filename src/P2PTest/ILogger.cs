/*
 * Logging sink with four string levels (plain, warning, error, success) and one method that takes
 * an Exception.
 */
using System;




 


 

namespace P2PTest

{
    public interface ILogger

    {

        void Log(string msg);



        void LogWarning(string msg);



        void LogError(string msg);



        void LogSuccess(string msg);



        void LogException(Exception err);

    }

}
