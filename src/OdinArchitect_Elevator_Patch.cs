/*
 * Harmony finalizer that the plugin attaches to the external elevator's FixedUpdate; returning
 * null suppresses a NullReferenceException, and returning the exception rethrows any other.
 */
using System;

namespace ValheimOptimization
{
    // 电梯补丁的异常终结器
    // 作用：吞掉被补丁方法抛出的 NullReferenceException，其余异常照常抛出
    public static class OdinArchitect_Elevator_Patch
    {
        // 异常拦截器，阻止空引用异常导致的崩溃与日志狂写
        public static Exception Finalizer(Exception __exception)
        {
            if (__exception is NullReferenceException)
            {
                return null; // 拦截并吞掉空引用异常，使电梯维持工况不崩溃
            }
            return __exception; // 其他异常继续向下抛出
        }
    }
}
