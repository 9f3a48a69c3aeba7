// Stand-in for ScatterLib's network and sync half: the account server and the user's other
// devices, which can't be had here. Accounts live in a file in the temp folder given to
// scatter_init, each an email and a key derived from email and password; sign-up and sign-in
// answer at once through the callbacks. No device ever connects, so nothing is synced.
#include "ScatterLib.h"

#include <cstdio>
#include <filesystem>
#include <fstream>
#include <map>
#include <string>

namespace {

typedef void (*LogMessage)(void* userData, uint8_t logLevel, const char* msg);
typedef void (*SyncMessageReceived)(void* userData);
typedef void (*ConnectionEstablished)(void* userData, const char* connectionID, const char* deviceName, const char* osName,
    bool isMobile, bool isInternet, bool isWorkstation);
typedef void (*ConnectionClosed)(void* userData, const char* connectionID);
typedef bool (*IsMobileNetworkActive)();
typedef void (*SignupFinished)(void* userData, const char* signupResult, const char* keyData, int32_t requestId);
typedef void (*SigninFinished)(void* userData, const char* signinResult, const char* keyData, int32_t requestId);

} // namespace

struct scatter_NetServiceCallbacks {
    void* userData;
    LogMessage logMessage;
    SyncMessageReceived syncMessageReceived;
    ConnectionEstablished connectionEstablished;
    ConnectionClosed connectionClosed;
    IsMobileNetworkActive isMobileNetworkActive;
    SignupFinished signupFinished;
    SigninFinished signinFinished;
};

namespace {

scatter_NetServiceCallbacks callbacks;
std::string tempDirectory;
std::string signedInEmail;

std::filesystem::path accountsFilePath() {
    return std::filesystem::path(std::u8string(tempDirectory.begin(), tempDirectory.end())) / "accounts.txt";
}

std::map<std::string, std::string> loadAccounts() {
    std::map<std::string, std::string> accounts;
    std::ifstream in(accountsFilePath());
    std::string email, key;
    while (std::getline(in, email, '\t') && std::getline(in, key)) {
        accounts[email] = key;
    }
    return accounts;
}

/// FNV-1a over email and password.
std::string deriveKey(const std::string& email, const std::string& password) {
    uint64_t hash = 14695981039346656037ull;
    for (unsigned char c : email + '\n' + password) {
        hash = (hash ^ c) * 1099511628211ull;
    }
    char buffer[17];
    std::snprintf(buffer, sizeof buffer, "%016llx", static_cast<unsigned long long>(hash));
    return buffer;
}

void signinFinished(const std::string& email, const std::string& key, int32_t requestId) {
    auto accounts = loadAccounts();
    auto account = accounts.find(email);
    if (account == accounts.end() && requestId != -1) {
        callbacks.signinFinished(callbacks.userData, "signin_error_email_free", "", requestId);
    } else if (account == accounts.end() || account->second != key) {
        callbacks.signinFinished(callbacks.userData, "signin_error_authentication_denied", "", requestId);
    } else {
        signedInEmail = email;
        callbacks.signinFinished(callbacks.userData, "signin_success", key.c_str(), requestId);
    }
}

} // namespace

SCATTER_API void SCATTER_CALL scatter_init(const char* deviceName, const char* osName, const char* scatterVersion,
    const char* tempDirectoryPath) {
    tempDirectory = tempDirectoryPath;
}

SCATTER_API void SCATTER_CALL scatter_setNetServiceCallbacks(scatter_NetServiceCallbacks netServiceCallbacks) {
    callbacks = netServiceCallbacks;
}

SCATTER_API void SCATTER_CALL scatter_signup(const char* email, const char* password, int32_t requestId) {
    auto accounts = loadAccounts();
    auto key = deriveKey(email, password);
    auto account = accounts.find(email);
    if (account == accounts.end()) {
        std::ofstream(accountsFilePath(), std::ios::app) << email << '\t' << key << '\n';
        signedInEmail = email;
        callbacks.signupFinished(callbacks.userData, "signup_success", key.c_str(), requestId);
    } else if (account->second == key) {
        signedInEmail = email;
        callbacks.signupFinished(callbacks.userData, "signup_signedin", key.c_str(), requestId);
    } else {
        callbacks.signupFinished(callbacks.userData, "signup_error_email_exists", "", requestId);
    }
}

SCATTER_API void SCATTER_CALL scatter_signin(const char* email, const char* password, int32_t requestId) {
    signinFinished(email, deriveKey(email, password), requestId);
}

SCATTER_API void SCATTER_CALL scatter_signin_background(const char* email, const char* keyData) {
    signinFinished(email, keyData, -1);
}

SCATTER_API void SCATTER_CALL scatter_signout() {
    signedInEmail.clear();
}

SCATTER_API void SCATTER_CALL scatter_userActionOccurred() {
}

SCATTER_API array_t SCATTER_CALL scatter_continueSync() {
    return array_t{0, nullptr};
}

SCATTER_API array_t SCATTER_CALL scatter_forceDownload(array_t fileIDs) {
    return array_t{0, nullptr};
}

SCATTER_API bool SCATTER_CALL scatter_isSyncingPendingFiles() {
    return false;
}
