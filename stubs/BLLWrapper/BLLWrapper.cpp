// Stand-in for the native watch library BLLWrapper, the watch and sync engine that can't be had.
// It exports the functions that MoveslinkBll imports and simulates one watch, "Welvivia Ambit",
// with a few stored moves and a battery level: it reports the watch some seconds after init,
// syncs it in the four steps of TransferView.SyncStep and updates its firmware. There is no
// server: nothing is down, nothing changed and no logs are sent.
#include <atomic>
#include <chrono>
#include <cstdio>
#include <string>
#include <thread>

#ifdef _WIN32
#define EXPORT extern "C" __declspec(dllexport)
#define CALL __cdecl
#else
#define EXPORT extern "C" __attribute__((visibility("default")))
#define CALL
#endif

typedef void (CALL *DeviceConnectingSoonCallback)(const char *deviceName);
typedef void (CALL *DeviceConnectedCallback)(const char *deviceName, const char *deviceId, const char *firmwareVersion);
typedef void (CALL *DeviceDisconnectedCallback)();
typedef void (CALL *PendingMoveSentCallback)();
typedef void (CALL *PendingMoveSendingFinishedCallback)(int errorCode, int moveCount);
typedef void (CALL *FirmwareUpdateNeededCallback)(const char *deviceName, const char *deviceId);
typedef void (CALL *FirmwareUpdateProgressCallback)(int percent);
typedef void (CALL *FirmwareUpdateFinishedCallback)(int errorCode);
typedef void (CALL *TransferStepCompletedCallback)(int step, int errorCode, int moveCount);
typedef void (CALL *TransferStepProgressCallback)(int percent);
typedef void (CALL *UserRequestedCallback)(const char *deviceId);
typedef void (CALL *SettingsChangedInServerCallback)();
typedef void (CALL *ServerIsDownCallback)();
typedef void (CALL *RecoveryStepCallback)(const char *serial, int step);

static const char *const DeviceName = "Welvivia Ambit";
static const char *const DeviceSerial = "5400000001";
static const int BatteryLevel = 80;

static std::atomic<bool> running(false);
static std::atomic<int> pendingMoves(0);
static std::atomic<bool> syncTime(true);
static std::string emailAddress, userEmail, userKey, versionNumber;

static DeviceConnectingSoonCallback deviceConnectingSoon;
static DeviceConnectedCallback deviceConnected;
static FirmwareUpdateProgressCallback firmwareUpdateProgress;
static FirmwareUpdateFinishedCallback firmwareUpdateFinished;
static TransferStepCompletedCallback transferStepCompleted;
static TransferStepProgressCallback transferStepProgress;

static void sleepFor(int milliseconds)
{
    std::this_thread::sleep_for(std::chrono::milliseconds(milliseconds));
}

EXPORT void CALL init(int server, const char16_t *configPath, const char16_t *dataPath, const char16_t *tempPath,
                      DeviceConnectingSoonCallback deviceConnectingSoonCallback, DeviceConnectedCallback deviceConnectedCallback,
                      DeviceDisconnectedCallback, PendingMoveSentCallback, PendingMoveSendingFinishedCallback,
                      FirmwareUpdateNeededCallback, FirmwareUpdateProgressCallback firmwareUpdateProgressCallback,
                      FirmwareUpdateFinishedCallback firmwareUpdateFinishedCallback,
                      TransferStepCompletedCallback transferStepCompletedCallback, TransferStepProgressCallback transferStepProgressCallback,
                      UserRequestedCallback, SettingsChangedInServerCallback, ServerIsDownCallback, RecoveryStepCallback)
{
    deviceConnectingSoon = deviceConnectingSoonCallback;
    deviceConnected = deviceConnectedCallback;
    firmwareUpdateProgress = firmwareUpdateProgressCallback;
    firmwareUpdateFinished = firmwareUpdateFinishedCallback;
    transferStepCompleted = transferStepCompletedCallback;
    transferStepProgress = transferStepProgressCallback;
    pendingMoves = 3;
    running = true;

    // The caller is still being built while init runs, so the watch is reported later.
    std::thread([] {
        sleepFor(3000);
        if (running) deviceConnectingSoon(DeviceName);
        sleepFor(1000);
        if (running) deviceConnected(DeviceName, DeviceSerial, "");
    }).detach();
}

EXPORT void CALL deinit()
{
    running = false;
}

EXPORT void CALL syncDevice()
{
    std::thread([] {
        int sent = 0;
        // Steps 1 to 4: LoadFromDevice, SyncSettings, SyncMoves, UpdateSgee.
        for (int step = 1; step <= 4; ++step) {
            for (int percent = 0; percent <= 100 && running; percent += 25) {
                transferStepProgress(percent);
                sleepFor(200);
            }
            if (step == 3) sent = pendingMoves.exchange(0);
            if (running) transferStepCompleted(step, 0, sent);
        }
    }).detach();
}

EXPORT void CALL updateFirmware(bool force)
{
    std::thread([] {
        for (int percent = 0; percent <= 100 && running; percent += 10) {
            firmwareUpdateProgress(percent);
            sleepFor(300);
        }
        if (running) firmwareUpdateFinished(0);
    }).detach();
}

EXPORT int CALL getPendingMoveCount()
{
    return pendingMoves;
}

EXPORT void CALL setEmailAddress(const char *email)
{
    emailAddress = email ? email : "";
}

EXPORT int CALL getDeviceCharging()
{
    return BatteryLevel;
}

EXPORT int CALL firmwareUpdateRequiresMC()
{
    return 0;
}

EXPORT void CALL setSyncDeviceTime(bool sync)
{
    syncTime = sync;
}

EXPORT void CALL setUser(const char *email, const char *key)
{
    userEmail = email ? email : "";
    userKey = key ? key : "";
}

EXPORT void CALL checkSettingsChangedInServer(const char *deviceId, const char *email, const char *key)
{
}

EXPORT void CALL checkServerStatus()
{
}

EXPORT void CALL writeToLog(const char *text)
{
    std::fprintf(stderr, "%s\n", text ? text : "");
}

EXPORT int CALL recoveryCheck()
{
    return 0;
}

EXPORT int CALL downloadSgee()
{
    return 0;
}

EXPORT int CALL sendLogs()
{
    return 0;
}

EXPORT void CALL setVersionNumber(const char *version)
{
    versionNumber = version ? version : "";
}
