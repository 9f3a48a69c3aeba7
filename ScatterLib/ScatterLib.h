// The C interface of ScatterLib.dll, as src/ScatterDataNative.cs and ScatterNetNative (in
// src/ItemsCommands.cs) declare it. Strings are UTF-8; strings and arrays handed in belong to
// the caller and are freed right after the call; arrays handed out are freed by the release
// functions.
#pragma once

#include <cstdint>

#ifdef _WIN32
#define SCATTER_API extern "C" __declspec(dllexport)
#define SCATTER_CALL __cdecl
#else
#define SCATTER_API extern "C" __attribute__((visibility("default")))
#define SCATTER_CALL
#endif

struct array_t {
    int32_t count;
    void* ptr;
};

struct fileinfo_t {
    char* fileId;
    char* contentFilePath;
    char* visibleFileName;
    char* extension;
    uint8_t isPending;
    int64_t size;
    int64_t timestamp;
};
