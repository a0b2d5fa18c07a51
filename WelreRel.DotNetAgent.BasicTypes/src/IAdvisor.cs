/*
 * Callbacks run at the beginning and end of a join point, each given untyped data.
 */
using System;

namespace WelreRel.DotNetAgent.BasicTypes
{
    public interface IAdvisor
    {
        void OnBeginJoinPoint(Object data);
        void OnEndJoinPoint(Object data);
    }
   
}
