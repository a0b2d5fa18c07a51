/*
 * A Start and Stop lifecycle, each taking an untyped parameter.
 */
using System;
using WelreRel.DotNetAgent.BasicTypes.Config;

namespace WelreRel.DotNetAgent.BasicTypes.Services
{
    public interface IService
    {
        void Start(Object param);
        void Stop(Object param);
    }
}
