/*
 * Lists four logging modes; None is zero, so it is the enum's default value.
 */
using System;

namespace WelviLor
{
    enum ErrorLoggingModes
    {
        None = 0,
        Console = 1,
        System = 2,
        File = 3
    }
}
