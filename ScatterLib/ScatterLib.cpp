// ScatterLib's content store: the items of the data folder, their labels and the retention
// rules. The content files lie in the data folder; everything else is kept in its metadata
// file, which every change rewrites.
#include "ScatterLib.h"

#include <algorithm>
#include <cctype>
#include <chrono>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <map>
#include <random>
#include <set>
#include <sstream>
#include <string>
#include <vector>

namespace fs = std::filesystem;
using namespace std::chrono;

namespace {

const std::string FOLDER_GROUP = "Folder";
const std::string FOLDER_INBOX = "Folder/Inbox";
// PathConfig.MetadataPattern is ".scatter*": the data folder watcher and ControlPanel know the
// file by that.
const std::string METADATA_FILE_NAME = ".scatter";
const std::string METADATA_TEMP_FILE_NAME = ".scatter.tmp";

struct Item {
    std::string contentFile; // a name inside the data folder
    std::string visibleFileName;
    std::string extension;
    int64_t size = 0;
    int64_t timestamp = 0; // ms since 1970 UTC
    int64_t writeTime = 0; // of the content file when last seen, in the file clock's own count
    std::vector<std::string> labels;
};

struct Store {
    fs::path dataDir;
    fs::path tempDir;
    std::string accountName;
    std::vector<std::string> ageShrinkLabels;
    std::vector<int64_t> ageShrinkMaxSeconds;
    std::vector<std::string> sizeShrinkLabels;
    int64_t maxSize = 0;
    int64_t maxMobileFileTransferSize = 0;
    int64_t maxDownloadFileSize = 0;
    std::map<std::string, Item> items;
    std::set<std::string> labels;
};

Store store;

std::string str(const char* s) {
    return s ? s : "";
}

fs::path toPath(const std::string& utf8) {
    return fs::path(std::u8string(utf8.begin(), utf8.end()));
}

std::string toUtf8(const fs::path& path) {
    auto s = path.u8string();
    return std::string(s.begin(), s.end());
}

std::vector<std::string> strings(array_t arr) {
    std::vector<std::string> result;
    auto ptrs = static_cast<char**>(arr.ptr);
    for (int i = 0; i < arr.count; ++i) {
        result.push_back(str(ptrs[i]));
    }
    return result;
}

char* copyString(const std::string& s) {
    auto result = static_cast<char*>(std::malloc(s.size() + 1));
    std::memcpy(result, s.c_str(), s.size() + 1);
    return result;
}

template <typename T>
array_t toArray(const std::vector<T>& values) {
    auto ptr = static_cast<T*>(std::malloc(sizeof(T) * (values.empty() ? 1 : values.size())));
    std::copy(values.begin(), values.end(), ptr);
    return array_t{static_cast<int32_t>(values.size()), ptr};
}

std::string lower(std::string s) {
    std::transform(s.begin(), s.end(), s.begin(), [](unsigned char c) { return static_cast<char>(std::tolower(c)); });
    return s;
}

int64_t nowMs() {
    return duration_cast<milliseconds>(system_clock::now().time_since_epoch()).count();
}

/// The file clock's own count, only compared with an earlier one; 0 when the file is gone: the
/// watcher may report a file that is deleted right after.
int64_t fileWriteTime(const fs::path& path) {
    std::error_code ec;
    auto time = fs::last_write_time(path, ec);
    return ec ? 0 : static_cast<int64_t>(time.time_since_epoch().count());
}

std::string newFileId() {
    static std::mt19937_64 random(std::random_device{}() ^ static_cast<uint64_t>(nowMs()));
    std::string id;
    do {
        char buffer[17];
        std::snprintf(buffer, sizeof buffer, "%016llx", static_cast<unsigned long long>(random()));
        id = buffer;
    } while (store.items.count(id));
    return id;
}

bool isFolder(const std::string& label) {
    return label.substr(0, label.find('/')) == FOLDER_GROUP;
}

/// The label itself or one beneath it; "" stands for every label.
bool isAtOrBeneath(const std::string& label, const std::string& ancestor) {
    return ancestor.empty() || label == ancestor ||
        (label.size() > ancestor.size() && label.compare(0, ancestor.size(), ancestor) == 0 && label[ancestor.size()] == '/');
}

bool carries(const Item& item, const std::string& label) {
    return std::any_of(item.labels.begin(), item.labels.end(), [&](const std::string& l) { return isAtOrBeneath(l, label); });
}

std::string folderOf(const Item& item) {
    for (auto& label : item.labels) {
        if (isFolder(label)) {
            return label;
        }
    }
    return "";
}

/// Every item is in exactly one folder: the last folder label given, else the folder passed,
/// else Inbox.
void setItemLabels(Item& item, const std::vector<std::string>& labels, std::string folder) {
    item.labels.clear();
    for (auto& label : labels) {
        if (isFolder(label)) {
            folder = label;
        } else if (std::find(item.labels.begin(), item.labels.end(), label) == item.labels.end()) {
            item.labels.push_back(label);
        }
    }
    item.labels.push_back(folder.empty() ? FOLDER_INBOX : folder);
    store.labels.insert(item.labels.begin(), item.labels.end());
}

fs::path contentPath(const Item& item) {
    return store.dataDir / toPath(item.contentFile);
}

fileinfo_t toFileInfo(const std::string& id, const Item& item) {
    return fileinfo_t{copyString(id), copyString(toUtf8(contentPath(item))), copyString(item.visibleFileName),
        copyString(item.extension), 0, item.size, item.timestamp};
}

// Metadata file: one line a label ("L") or an item ("I"), fields split by tabs.

std::string escape(const std::string& s) {
    std::string result;
    for (char c : s) {
        switch (c) {
        case '\\': result += "\\\\"; break;
        case '\t': result += "\\t"; break;
        case '\n': result += "\\n"; break;
        case '\r': result += "\\r"; break;
        default: result += c;
        }
    }
    return result;
}

std::vector<std::string> splitFields(const std::string& line) {
    std::vector<std::string> fields(1);
    for (size_t i = 0; i < line.size(); ++i) {
        if (line[i] == '\t') {
            fields.emplace_back();
        } else if (line[i] == '\\' && i + 1 < line.size()) {
            char c = line[++i];
            fields.back() += c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
        } else {
            fields.back() += line[i];
        }
    }
    return fields;
}

void save() {
    auto tempPath = store.dataDir / METADATA_TEMP_FILE_NAME;
    {
        std::ofstream out(tempPath, std::ios::binary | std::ios::trunc);
        for (auto& label : store.labels) {
            out << "L\t" << escape(label) << '\n';
        }
        for (auto& [id, item] : store.items) {
            out << "I\t" << escape(id) << '\t' << escape(item.contentFile) << '\t' << escape(item.visibleFileName) << '\t'
                << escape(item.extension) << '\t' << item.size << '\t' << item.timestamp << '\t' << item.writeTime;
            for (auto& label : item.labels) {
                out << '\t' << escape(label);
            }
            out << '\n';
        }
    }
    std::error_code ec;
    fs::rename(tempPath, store.dataDir / METADATA_FILE_NAME, ec);
}

void load() {
    store.items.clear();
    store.labels.clear();
    std::ifstream in(store.dataDir / METADATA_FILE_NAME, std::ios::binary);
    std::string line;
    while (std::getline(in, line)) {
        auto fields = splitFields(line);
        if (fields[0] == "L" && fields.size() == 2) {
            store.labels.insert(fields[1]);
        } else if (fields[0] == "I" && fields.size() >= 8) {
            Item item;
            item.contentFile = fields[2];
            item.visibleFileName = fields[3];
            item.extension = fields[4];
            item.size = std::stoll(fields[5]);
            item.timestamp = std::stoll(fields[6]);
            item.writeTime = std::stoll(fields[7]);
            item.labels.assign(fields.begin() + 8, fields.end());
            store.items[fields[1]] = item;
        }
    }
}

void deleteItem(std::map<std::string, Item>::iterator it) {
    std::error_code ec;
    fs::remove(contentPath(it->second), ec);
    store.items.erase(it);
}

int64_t overallSize() {
    int64_t size = 0;
    for (auto& entry : store.items) {
        size += entry.second.size;
    }
    return size;
}

bool matches(const Item& item, const std::string& lowerPattern) {
    if (lowerPattern.empty() || lower(item.visibleFileName).find(lowerPattern) != std::string::npos) {
        return true;
    }
    if (lower(item.extension) != "txt") {
        return false;
    }
    std::ifstream in(contentPath(item), std::ios::binary);
    std::stringstream text;
    text << in.rdbuf();
    return lower(text.str()).find(lowerPattern) != std::string::npos;
}

/// Applies a change to every item's labels, keeping each item in one folder.
template <typename F>
void relabelItems(F change) {
    for (auto& entry : store.items) {
        std::vector<std::string> labels;
        for (auto& label : entry.second.labels) {
            auto changed = change(label);
            if (!changed.empty()) {
                labels.push_back(changed);
            }
        }
        setItemLabels(entry.second, labels, "");
    }
}

/// Applies a change to the labels of the items named, keeping each item in one folder.
template <typename F>
void relabelFiles(array_t fileIDs, F change) {
    for (auto& id : strings(fileIDs)) {
        auto it = store.items.find(id);
        if (it != store.items.end()) {
            auto labels = it->second.labels;
            change(labels);
            setItemLabels(it->second, labels, "");
        }
    }
    save();
}

} // namespace

SCATTER_API bool SCATTER_CALL scatter_shrink();

SCATTER_API void SCATTER_CALL scatter_configure(const char* dataDirAbsolutePath, const char* accountName, const char* tempDirPath,
    array_t ageShrinkLabels, array_t ageShrinkMaxSeconds, array_t sizeShrinkLabels, int64_t maxSize,
    int64_t maxMobileFileTransferSize, int64_t maxDownloadFileSize) {
    store.dataDir = toPath(str(dataDirAbsolutePath)).lexically_normal();
    if (!store.dataDir.has_filename()) {
        store.dataDir = store.dataDir.parent_path();
    }
    store.tempDir = toPath(str(tempDirPath)).lexically_normal();
    store.accountName = str(accountName);
    store.ageShrinkLabels = strings(ageShrinkLabels);
    auto ages = static_cast<int64_t*>(ageShrinkMaxSeconds.ptr);
    store.ageShrinkMaxSeconds.assign(ages, ages + ageShrinkMaxSeconds.count);
    store.sizeShrinkLabels = strings(sizeShrinkLabels);
    store.maxSize = maxSize;
    store.maxMobileFileTransferSize = maxMobileFileTransferSize;
    store.maxDownloadFileSize = maxDownloadFileSize;

    fs::create_directories(store.dataDir);
    load();
    scatter_shrink();
}

SCATTER_API array_t SCATTER_CALL scatter_addFiles(array_t tempFilePaths, array_t fileNames, array_t extensions) {
    auto paths = strings(tempFilePaths);
    auto names = strings(fileNames);
    auto exts = strings(extensions);
    std::vector<fileinfo_t> infos;
    for (size_t i = 0; i < paths.size(); ++i) {
        auto id = newFileId();
        Item item;
        item.contentFile = exts[i].empty() ? id : id + "." + exts[i];
        auto source = toPath(paths[i]);
        auto dest = contentPath(item);
        std::error_code ec;
        fs::rename(source, dest, ec);
        if (ec) {
            // Another volume: copy, then delete the temporary file.
            if (!fs::copy_file(source, dest, ec)) {
                continue;
            }
            fs::remove(source, ec);
        }
        item.visibleFileName = names[i];
        item.extension = exts[i];
        item.size = static_cast<int64_t>(fs::file_size(dest, ec));
        item.timestamp = nowMs();
        item.writeTime = fileWriteTime(dest);
        setItemLabels(item, {}, FOLDER_INBOX);
        store.items[id] = item;
        infos.push_back(toFileInfo(id, item));
    }
    save();
    return toArray(infos);
}

SCATTER_API array_t SCATTER_CALL scatter_listAllContentFilesMatching(const char* label, const char* searchPattern, int maxCount) {
    auto pattern = lower(str(searchPattern));
    std::vector<std::pair<std::string, const Item*>> found;
    for (auto& [id, item] : store.items) {
        if (carries(item, str(label)) && matches(item, pattern)) {
            found.emplace_back(id, &item);
        }
    }
    std::stable_sort(found.begin(), found.end(), [](auto& a, auto& b) { return a.second->timestamp > b.second->timestamp; });
    if (found.size() > static_cast<size_t>(std::max(maxCount, 0))) {
        found.resize(std::max(maxCount, 0));
    }
    std::vector<fileinfo_t> infos;
    for (auto& [id, item] : found) {
        infos.push_back(toFileInfo(id, *item));
    }
    return toArray(infos);
}

SCATTER_API void SCATTER_CALL scatter_renameFile(const char* fileId, const char* newNameOpt, const char* extensionOpt) {
    auto it = store.items.find(str(fileId));
    if (it != store.items.end()) {
        if (newNameOpt) {
            it->second.visibleFileName = newNameOpt;
        }
        if (extensionOpt && *extensionOpt) {
            it->second.extension = extensionOpt;
        }
        save();
    }
}

SCATTER_API void SCATTER_CALL scatter_redateFiles(array_t fileIDs, int64_t timestamp) {
    for (auto& id : strings(fileIDs)) {
        auto it = store.items.find(id);
        if (it != store.items.end()) {
            it->second.timestamp = timestamp;
        }
    }
    save();
}

SCATTER_API void SCATTER_CALL scatter_setFilesLabels(array_t fileIds, array_t labels) {
    auto ids = strings(fileIds);
    auto labelArrays = static_cast<array_t*>(labels.ptr);
    for (size_t i = 0; i < ids.size() && i < static_cast<size_t>(labels.count); ++i) {
        auto it = store.items.find(ids[i]);
        if (it != store.items.end()) {
            setItemLabels(it->second, strings(labelArrays[i]), folderOf(it->second));
        }
    }
    save();
}

SCATTER_API void SCATTER_CALL scatter_addLabel(array_t fileIDs, const char* label) {
    relabelFiles(fileIDs, [&](std::vector<std::string>& labels) { labels.push_back(str(label)); });
}

SCATTER_API void SCATTER_CALL scatter_removeLabel(array_t fileIDs, const char* label) {
    std::string removed = str(label);
    relabelFiles(fileIDs, [&](std::vector<std::string>& labels) {
        std::erase_if(labels, [&](const std::string& l) { return isAtOrBeneath(l, removed); });
    });
}

SCATTER_API array_t SCATTER_CALL scatter_getAllLabels() {
    std::vector<char*> labels;
    for (auto& label : store.labels) {
        labels.push_back(copyString(label));
    }
    return toArray(labels);
}

SCATTER_API void SCATTER_CALL scatter_createLabels(array_t labels) {
    for (auto& label : strings(labels)) {
        store.labels.insert(label);
    }
    save();
}

SCATTER_API void SCATTER_CALL scatter_moveLabel(const char* label, const char* destLabel) {
    std::string from = str(label), to = str(destLabel);
    auto move = [&](const std::string& l) { return isAtOrBeneath(l, from) ? to + l.substr(from.size()) : l; };
    std::set<std::string> labels;
    for (auto& l : store.labels) {
        labels.insert(move(l));
    }
    store.labels = labels;
    relabelItems(move);
    save();
}

SCATTER_API void SCATTER_CALL scatter_renameLabel(const char* label, const char* newName) {
    std::string path = str(label);
    scatter_moveLabel(label, (path.substr(0, path.rfind('/')) + "/" + str(newName)).c_str());
}

SCATTER_API void SCATTER_CALL scatter_deleteLabel(const char* label) {
    std::string deleted = str(label);
    std::erase_if(store.labels, [&](const std::string& l) { return isAtOrBeneath(l, deleted); });
    relabelItems([&](const std::string& l) { return isAtOrBeneath(l, deleted) ? std::string() : l; });
    save();
}

SCATTER_API bool SCATTER_CALL scatter_shrinkLabel(const char* label) {
    bool shrunk = false;
    for (auto it = store.items.begin(); it != store.items.end();) {
        auto next = std::next(it);
        if (carries(it->second, str(label))) {
            deleteItem(it);
            shrunk = true;
        }
        it = next;
    }
    if (shrunk) {
        save();
    }
    return shrunk;
}

SCATTER_API bool SCATTER_CALL scatter_shrink() {
    bool shrunk = false;
    auto now = nowMs();
    for (size_t i = 0; i < store.ageShrinkLabels.size() && i < store.ageShrinkMaxSeconds.size(); ++i) {
        auto oldest = now - store.ageShrinkMaxSeconds[i] * 1000;
        for (auto it = store.items.begin(); it != store.items.end();) {
            auto next = std::next(it);
            if (carries(it->second, store.ageShrinkLabels[i]) && it->second.timestamp < oldest) {
                deleteItem(it);
                shrunk = true;
            }
            it = next;
        }
    }
    while (overallSize() > store.maxSize) {
        // The oldest item of the first size-shrink label that still has any.
        auto victim = store.items.end();
        for (auto& label : store.sizeShrinkLabels) {
            for (auto it = store.items.begin(); it != store.items.end(); ++it) {
                if (carries(it->second, label) && (victim == store.items.end() || it->second.timestamp < victim->second.timestamp)) {
                    victim = it;
                }
            }
            if (victim != store.items.end()) {
                break;
            }
        }
        if (victim == store.items.end()) {
            break;
        }
        deleteItem(victim);
        shrunk = true;
    }
    if (shrunk) {
        save();
    }
    return shrunk;
}

SCATTER_API int64_t SCATTER_CALL scatter_getOverallSize() {
    return overallSize();
}

SCATTER_API bool SCATTER_CALL scatter_checkIfExternallyModified(array_t contentFilepaths) {
    std::set<fs::path> candidates;
    std::error_code ec;
    for (auto& path : strings(contentFilepaths)) {
        candidates.insert(toPath(path).lexically_normal());
    }
    bool wholeFolder = candidates.empty();
    if (wholeFolder) {
        for (auto& entry : fs::directory_iterator(store.dataDir, ec)) {
            candidates.insert(entry.path());
        }
    }

    bool changed = false;
    std::set<fs::path> known;
    for (auto it = store.items.begin(); it != store.items.end();) {
        auto next = std::next(it);
        auto path = contentPath(it->second);
        known.insert(path);
        if (wholeFolder || candidates.count(path)) {
            if (!fs::is_regular_file(path, ec)) {
                store.items.erase(it);
                changed = true;
            } else {
                auto size = static_cast<int64_t>(fs::file_size(path, ec));
                auto writeTime = fileWriteTime(path);
                if (size != it->second.size || writeTime != it->second.writeTime) {
                    it->second.size = size;
                    it->second.writeTime = writeTime;
                    it->second.timestamp = nowMs();
                    changed = true;
                }
            }
        }
        it = next;
    }

    for (auto& path : candidates) {
        auto name = toUtf8(path.filename());
        if (known.count(path) || path.parent_path() != store.dataDir || name.empty() || name[0] == '.' ||
            path == store.tempDir || !fs::is_regular_file(path, ec)) {
            continue;
        }
        Item item;
        item.contentFile = name;
        item.visibleFileName = name;
        auto ext = path.extension();
        item.extension = ext.empty() ? "" : toUtf8(ext).substr(1);
        item.size = static_cast<int64_t>(fs::file_size(path, ec));
        item.writeTime = fileWriteTime(path);
        item.timestamp = nowMs();
        setItemLabels(item, {}, FOLDER_INBOX);
        store.items[newFileId()] = item;
        changed = true;
    }
    if (changed) {
        save();
    }
    return changed;
}

SCATTER_API void SCATTER_CALL releaseStringArray(array_t arr) {
    auto strs = static_cast<char**>(arr.ptr);
    for (int i = 0; i < arr.count; ++i) {
        std::free(strs[i]);
    }
    std::free(arr.ptr);
}

SCATTER_API void SCATTER_CALL releaseFileInfoArray(array_t arr) {
    auto infos = static_cast<fileinfo_t*>(arr.ptr);
    for (int i = 0; i < arr.count; ++i) {
        std::free(infos[i].fileId);
        std::free(infos[i].contentFilePath);
        std::free(infos[i].visibleFileName);
        std::free(infos[i].extension);
    }
    std::free(arr.ptr);
}
