/*
 * Converts the options into packed byte tables for users, user names, access control structures,
 * automatic functions and time records, then clears and rewrites each controller table and finally
 * sends the time intervals. Each user's intervals, then each offline command's, then all automatic
 * functions go through one shared StructureOptimizer, which returns group numbers and the
 * structures for those groups. Structures, validation sets and automatic functions then reference
 * 1-based interval indexes through one running time-record offset. Users must be packed before the
 * structures, because the validation structures go back and patch the ValidFrom field of saved
 * user record offsets.
 */
using Fentevo.FentevoLib.Utils;
using Fentevo.SDK.V9;
using PelmeRia.Definitions;
using LogMessage = Fentevo.FentevoLib.Logger.Message;

namespace PelmeRia.Controllers.V9;

public partial class FentevoV9Controller : FentevoControllerBase, IFentevoController, IDisposable
{
    /// <summary>
    /// Changes the passed options as it goes: BindId, AntiPassBackStatus, the interval function
    /// fields, offline command GroupNumber and each structure's IntervalIds. It throws
    /// FentevoExceptionBadData when a table limit is exceeded, before the controller's tables are
    /// touched.
    /// </summary>
    public void SetData(
        ControllerSetDataOptions options,
        TaskProgress? progress = null)
    {
        Log(LogMessage.INFO, $"IN for {Name}", nameof(SetData), DeviceId, 3);
        // These count limits are checked before any packing; the limits for intervals, structures
        // and time records can only be checked later, once the data has been built.
        if (options.Users.Count > 32768)
            throw new FentevoExceptionBadData($"Too many users ({options.Users.Count} > 32768)");

        if (options.AutomaticFunctions.Count > 1024)
            throw new FentevoExceptionBadData($"Too many auto structures ({options.AutomaticFunctions.Count} > 1024)");

        //Calculate Bind ID
        ushort bindId = 0;
        // Users who share a positive Id get a common 1-based BindId, numbered in the order the
        // groups first appear; users with a unique Id or an Id of 0 or below are left unchanged.
        // Example: Ids [5,5,7,9,9] give both 5s bind 1 and both 9s bind 2. Take(0xFFFF) stops the
        // ushort counter at 65535 so it cannot wrap to 0.
        foreach (var group in options.Users
            .Where(u => u.Id > 0)
            .GroupBy(u => u.Id)
            .Where(g => g.Count() > 1)
            .Take(0xFFFF))
        {
            bindId += 1;
            foreach (var u in group)
            {
                u.BindId = bindId;
            }
        }

        // Each entry holds (user Id, offset of that user's record in DefUsers, 0, composed
        // validation set number). It is used later to overwrite ValidFrom once the structure index
        // of that set is known.
        List<Tuple<int, int, int, int>> userValIntListMap = [];

        // The key is a sorted list of interval Ids compared by content, so users with the same
        // validation intervals in any order share one number; {3,1} and {1,3} both become [1,3].
        var valUserIntervalsComposed = new Dictionary<List<int>, int>(new Fentevo.Models.SequenceEqualComparer<int>());

        var settings = this.GetSettings();

        var cardNumberLength = settings.Get("CardNumberLength", CardNumberLength.c4);
        // Keeps the low (int)cardNumberLength bytes, at most 64 bits. The subtraction binds
        // tighter than the shift: a length whose value is 4 gives ulong.MaxValue >> 32 =
        // 0xFFFFFFFF.
        CardMask = ulong.MaxValue >> 64 - Math.Min((int)cardNumberLength * 8, 64);

        // A type mismatch stops the upload before any buffer is built or any table is cleared.
        if (!(configuredControllerDescriptor.controllerType == connectedControllerType))
        {
            Log(LogMessage.ERROR, $"SetData failed, configured controller type ({controllerType}) does not match connected controller type ({connectedControllerType}).", nameof(SetData), DeviceId, 1);
            throw new Exception($"SetData failed, configured controller type ({controllerType}) does not match connected controller type ({connectedControllerType}).");
        }

        StructureOptimizer optimizer = new StructureOptimizer();
        List<Structure> datastruc;
        // Anti pass back is on if either path setting is anything other than "0". A reset with
        // PathResetClear not "0" turns it off, so directions are not read and each user keeps the
        // AntiPassBackStatus it arrived with.
        bool apbEnabled = (GetSettingValue("PathAfterReader", true) != "0" || GetSettingValue("PathAfterDoorSwitch", true) != "0");
        if (apbEnabled && options.Reset && GetSettingValue("PathResetClear", true) != "0")
            apbEnabled = false;
        if (apbEnabled)
        {
            Log(LogMessage.DEBUG, $"Anti pass back support is on.");
            foreach (var user in options.Users)
            {
                // A failed read is logged and skipped so one card does not stop the upload; that
                // user keeps its previous status.
                try
                {
                    user.AntiPassBackStatus = this.GetAntiPassBackDirection(user.CardID);
                    Log(LogMessage.DEBUG, $"Got direction for {user.CardID}: {user.AntiPassBackStatus}");
                }
                catch (Exception ex)
                {
                    Log(LogMessage.ERROR, $"Could not read card {user.CardID} anti pass back status.", nameof(SetData), DeviceId, 10, ex);
                }
            }
        }
        // Each table buffer holds one fixed-size record per user and starts zeroed. FirstRecord
        // puts the definition's cursor on record 0, and SetValue then writes fields of the current
        // record until NextRecord moves it on.
        byte[] bufUserUsers = new byte[_Definitions.DefUsers.GetRecordSize() * options.Users.Count];
        _Definitions.DefUsers.FirstRecord();
        byte[] bufUserNames = new byte[_Definitions.DefNames.GetRecordSize() * options.Users.Count];
        _Definitions.DefNames.FirstRecord();
        byte[] bufName = new byte[_Definitions.DefNames.GetItem("NameData").GetLength()];
        HashSet<int> groupsIds = [];
        List<Definitions.PelmeRiaTimeInterval> userValidationIntervals = [];
        int userValidationIntervalComposedNumber = 1;
        // The user loop reports progress from 0 to totalWriteProgress; fixed checkpoints follow.
        int totalWriteProgress = 10;
        int currentWriteProgress = 0;
        int currentUserProgress = 0;
        progress?.Report(currentWriteProgress, "Preparing users");
        // Records are packed in ascending order of the low 32 bits of the masked card number, so
        // the users and names tables are in that order and not in the input order.
        // Convert.ToUInt64 throws on a card ID that is not numeric.
        foreach (var user in options.Users.OrderBy(u => Convert.ToUInt64(u.CardID) & CardMask & 0xFFFFFFFF))
        {
            // NewUser starts a new interval set; the Add calls feed it, and GetUserGroupId
            // afterwards gives the group that is stored in this user's Group field.
            optimizer.NewUser();
            foreach (var interval in user.Intervals.Where(i => !i.DoNotSend))
            {
                // Macro numbers become function codes above 64, so Macro 3 becomes Function 67.
                // This changes the interval object in options.
                if (interval.Macro > 0)
                    interval.Function = 64 + interval.Macro;
                if (interval.AlternativeMacro > 0)
                    interval.AlternativeFunction = 64 + interval.AlternativeMacro;
                if (interval.IntervalMacro > 0)
                    interval.IntervalFunction = 64 + interval.IntervalMacro;
                optimizer.Add(
                    (int)interval.Reader,
                    interval.TimeInterval,
                    interval.Function,
                    interval.AlternativeFunction,
                    interval.IntervalFunction,
                    interval.OutputsOverride);
            }
            int userGroupId = optimizer.GetUserGroupId();
            groupsIds.Add(userGroupId);

            // The uint cast keeps only the low 32 bits even when CardMask is wider.
            var cardId = (uint)(Convert.ToUInt64(user.CardID) & this.CardMask);
            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "RollCounter",
                0x0);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "Group",
                userGroupId);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "Card",
                cardId);

            var pin = 0U;
            // A null or empty PIN is stored as 0; a non-numeric PIN makes Convert.ToUInt32 throw.
            if (user.PIN != null && user.PIN != "")
            {
                pin = Convert.ToUInt32(user.PIN);
            }

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "Pin",
                pin);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "FlagsAPBStatus",
                user.AntiPassBackStatus);

            // Boolean user flags are stored as 255 for true and 0 for false.
            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "Lost",
                user.LostCard ? 255 : 0);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "Validation",
                user.RequiresValidation ? 255 : 0);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "Master",
                user.Master ? 255 : 0);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "FlagsAltFunInUse",
                user.IsAlternativeActionActive);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "FlagsCounterMode",
                0);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "FlagsValueMode",
                0);

            byte idType = 0x1;
            // Controllers older than version 90523 only get keypad (5), mobile (6) or default (1);
            // keypad wins when both are set. Newer controllers take IDType directly.
            if(connectedControllerVersion < 90523)
            {
                if (user.Keypad)
                {
                    idType = 0x5;
                }
                else if (user.Mobile)
                {
                    idType = 0x6;
                }
            } else
            {
                idType = Convert.ToByte(user.IDType);
            }

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "IdType",
                idType);

            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "IdKeyManagerTag",
                user.KeyManagerKeyTag);

            // A template number is stored only for readers 1 to 4; for any other value the
            // template fields stay at the buffer's zero.
            switch (user.TemplateReader)
            {
                case 1:
                    _Definitions.DefUsers.SetValue(
                        bufUserUsers,
                        "TemplateNrRdr1",
                        user.TemplateNumber);
                    break;
                case 2:
                    _Definitions.DefUsers.SetValue(
                        bufUserUsers,
                        "TemplateNrRdr2",
                        user.TemplateNumber);
                    break;
                case 3:
                    _Definitions.DefUsers.SetValue(
                        bufUserUsers,
                        "TemplateNrRdr3",
                        user.TemplateNumber);
                    break;
                case 4:
                    _Definitions.DefUsers.SetValue(
                        bufUserUsers,
                        "TemplateNrRdr4",
                        user.TemplateNumber);
                    break;
            }

            // UserId carries the BindId, so users with a shared Id get the same nonzero value.
            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "UserId",
                user.BindId);

            ushort validDate;
            // For validation users, ValidFrom is written as 1 here as a placeholder. GetOffset
            // records where this record sits before NextRecord moves on, so the field can later be
            // overwritten with the index of the matching validation structure.
            if (user.RequiresValidation && user.ValidationInterval != null && user.ValidationInterval.Count > 0)
            {
                validDate = 1;
                List<int> valUserIntervals = [];
                foreach (var ui in user.ValidationInterval)
                {
                    valUserIntervals.Add(ui.Id);
                    // Keeps the first interval object seen for each Id, so each Id is added only
                    // once to the selected interval list later.
                    if (userValidationIntervals.Where(vi => vi.Id == ui.Id).ToList().Count == 0)
                    {
                        userValidationIntervals.Add(ui);
                    }
                }
                // Sorting makes the list usable as a dictionary key no matter what order the
                // intervals came in.
                valUserIntervals.Sort();
                if (valUserIntervalsComposed.ContainsKey(valUserIntervals))
                {
                    userValIntListMap.Add(new Tuple<int, int, int, int>(user.Id, _Definitions.DefUsers.GetOffset(), 0, valUserIntervalsComposed[valUserIntervals]));
                }
                else
                {
                    userValIntListMap.Add(new Tuple<int, int, int, int>(user.Id, _Definitions.DefUsers.GetOffset(), 0, userValidationIntervalComposedNumber));
                    valUserIntervalsComposed.Add(valUserIntervals, userValidationIntervalComposedNumber);
                    userValidationIntervalComposedNumber += 1;
                }
            }
            else
            {
                // Without validation, ValidFrom is a packed date, with fentevoNotUsedMinDate as
                // the fallback and the Blocked flag passed along.
                validDate = PackDate(user.ValidFrom, fentevoNotUsedMinDate, user.Blocked);
            }
            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "ValidFrom",
                validDate);

            validDate = PackDate(user.ValidTill, fentevoNotUsedMaxDate, user.Blocked);
            _Definitions.DefUsers.SetValue(
                bufUserUsers,
                "ValidTo",
                validDate);

            _Definitions.DefUsers.SetValue(bufUserUsers, "LinkCode", user.LinkCode);

            // Extra options are written only for field names that DefUsers defines. They come
            // after the fixed fields, so an option can overwrite any of them.
            foreach (var option in user.Options)
            {
                if (_Definitions.DefUsers.ContainsKey(option.Key))
                {
                    _Definitions.DefUsers.SetValue(bufUserUsers, option.Key, option.Value);
                }
            }

            // Zeroing and writing NameData first clears the whole field, so a shorter packed name
            // cannot leave bytes behind; bufName may still hold the previous user's packed name.
            for (var i = 0; i < bufName.Length; i++) bufName[i] = 0;

            _Definitions.DefNames.SetValue(
                bufUserNames,
                "NameData",
                bufName);

            if (user.LicensePlate)
            {
                bufName = PackUserNameUnicode(user.LicensePlateNumber);
            }
            else
                bufName = PackUserNameUnicode(user.Name);

            _Definitions.DefNames.SetValue(
                bufUserNames,
                "NameData",
                bufName);

            // The names cursor and the users cursor move together, so record i in both tables
            // belongs to the same user.
            _Definitions.DefNames.NextRecord();
            Log(LogMessage.DEBUG, $"Set user: {user}, Group: {userGroupId}", nameof(SetData), DeviceId, 10);
            currentUserProgress += 1;
            // Integer arithmetic: with 10 as the total, user 37 of 100 reports 10*37/100 = 3.
            progress?.Report(currentWriteProgress + (totalWriteProgress * currentUserProgress / options.Users.Count));
            _Definitions.DefUsers.NextRecord();
        }
        progress?.Report(12, "Preparing intervals");
        // Each offline command that has intervals gets its own optimizer set on reader 0, and its
        // group number is written back into the command.
        foreach (var offlineCommand in options.OfflineCommands.Where(c => c.Intervals.Count > 0))
        {
            optimizer.NewUser();
            foreach (var interval in offlineCommand.Intervals)
            {
                optimizer.Add(
                    0,
                    interval.Item1,
                    interval.Item2,
                    interval.Item3,
                    interval.Item4,
                    interval.Item5);
            }
            int userGroupId = optimizer.GetUserGroupId();
            groupsIds.Add(userGroupId);
            offlineCommand.GroupNumber = (ushort)userGroupId;
        }
        // All automatic functions go into one set. If the resulting group matches a group already
        // used by a user or an offline command, its structures are kept; otherwise they are
        // dropped further down, because automatic functions have their own table.
        optimizer.NewUser();
        progress?.Report(15, "Preparing auto intervals");
        foreach (var structure in options.AutomaticFunctions)
        {
            foreach (var interval in structure.Intervals)
            {
                optimizer.Add(structure.Reader, interval.Item1, interval.Item2, interval.Item3, interval.Item4, interval.Item5);
            }
        }
        var afGroupId = optimizer.GetUserGroupId();
        var afGroupAdd = groupsIds.Contains(afGroupId);
        datastruc = optimizer.GetAllStructures();

        Log(LogMessage.DEBUG, $"Got {datastruc.Count} structures!");
        Log(LogMessage.DEBUG, $"Got {optimizer.Groups.Count} groups!");

        List<Definitions.PelmeRiaTimeInterval> selectedIntervals = [];
        progress?.Report(17, "Preparing structures");
        // Intervals missing from options.Intervals are dropped from the structure. When an
        // interval's IntervalFunction equals both the structure's Function and
        // AlternativeFunction, and no automatic function uses that interval, its IntervalFunction
        // is cleared in both the clone and the id tuple. Distinct then merges tuples that became
        // equal.
        foreach (Structure structure in datastruc)
        {
            var newIntervalsIds = new List<Tuple<int, int, int, int, int>>();
            foreach (var intervalId in structure.IntervalIds)
            {
                if (options.Intervals.TryGetValue(intervalId, out var nInterval))
                {
                    var n = nInterval.Clone();
                    if (nInterval.IntervalFunction == structure.Function && nInterval.IntervalFunction == structure.AlternativeFunction &&
                        !options.AutomaticFunctions.Any(f => f.Intervals.Contains(intervalId)))
                    {
                        n.IntervalFunction = 0;
                        newIntervalsIds.Add(Tuple.Create(intervalId.Item1, intervalId.Item2, intervalId.Item3, 0, intervalId.Item5));
                    }
                    else
                    {
                        newIntervalsIds.Add(intervalId);
                    }
                    selectedIntervals.Add(n);
                }
            }
            structure.IntervalIds = [.. newIntervalsIds.Distinct()];
        }
        // Removes DoNotSend entries and keeps one interval per (Id, OutputsOverride), ordered by
        // Id and then OutputsOverride. The list order is the order SetTimeIntervals receives, so
        // each entry's 1-based index is its position plus one.
        selectedIntervals = [.. selectedIntervals.Where(i => !i.DoNotSend).OrderBy(i => i.Id).ThenBy(i => i.OutputsOverride).GroupBy(i => Tuple.Create(i.Id, i.OutputsOverride)).Select(g => g.First())];

        // Example: selected pairs (2,0), (2,1), (5,0) get indexes 1, 2 and 3; validation-only
        // intervals continue from 4.
        Dictionary<Tuple<int, int>, int> selectedIntervalsIndexes = [];
        var selectedIntervalsIndex = 1;
        foreach (var intervalId in selectedIntervals)
        {
            selectedIntervalsIndexes.Add(Tuple.Create(intervalId.Id, intervalId.OutputsOverride), selectedIntervalsIndex);
            selectedIntervalsIndex += 1;
        }
        foreach (var uvi in userValidationIntervals)
        {
            var iid = new Tuple<int, int>(uvi.Id, uvi.OutputsOverride);
            if (!selectedIntervalsIndexes.ContainsKey(iid))
            {
                selectedIntervalsIndexes.Add(Tuple.Create(uvi.Id, uvi.OutputsOverride), selectedIntervalsIndex);
                selectedIntervalsIndex += 1;
                selectedIntervals.Add(uvi);
            }
        }
        // Smart house intervals are appended without an index, so no structure can reference them,
        // but they still count toward the 1024 limit.
        foreach (var interval in options.Intervals.Values.Where( i => i.isSmartHouseInterval))
        {
            selectedIntervals.Add(interval);
        }
        if (selectedIntervals.Count > 1024)
            throw new FentevoExceptionBadData($"Too many time intervals ({selectedIntervals.Count} > 1024)");
        // Structures of the automatic function group are removed unless a user or offline command
        // shares that group.
        datastruc = datastruc.FindAll(s => (afGroupAdd || s.Group != afGroupId));

        // The structure buffer also has room for every composed validation set; a set that
        // produces no record leaves a zeroed record at the end.
        var structures = datastruc.Count + valUserIntervalsComposed.Keys.Count;
        if (structures > 1024)
            throw new FentevoExceptionBadData($"Too many structures ({structures} > 1024)");

        // The nullable cast makes Max return null on an empty list, which becomes 0.
        int maxR = datastruc.Max(s => (int?)s.IntervalIds.Count) ?? 0;
        if (maxR > 255)
            throw new FentevoExceptionBadData($"Too many time intervals in a single structure ({maxR} > 255)");

        // Sets the record size used for structures; the automatic function buffer is also sized
        // with this 16-byte size.
        int recordSize = 16;
        int groupNumber = 0;
        int usrCount = 0;
        byte[] bufUserGroups = new byte[recordSize * structures];
        List<int> timeRecords = new List<int>();
        int tr = 0;
        _Definitions.DefStructures.SetRecordSize(recordSize);
        _Definitions.DefStructures.FirstRecord();
        // Structures are written by group, then reader range, then function. groupNumber ends at
        // the highest group so validation structures can be numbered after it.
        foreach (var structure in datastruc.OrderBy(s => s.Group)
            .ThenBy(s => s.ReaderFrom)
            .ThenBy(s => s.ReaderTo)
            .ThenBy(s => s.Function)
            .ThenBy(s => s.AlternativeFunction)
            )
        {
            if (structure.Group > groupNumber)
            {
                groupNumber = structure.Group;
            }
            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "GroupL",
                structure.Group);

            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "GroupH",
                0);

            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "ReaderL",
                structure.ReaderFrom);

            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "ReaderH",
                structure.ReaderTo);

            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "Function",
                structure.Function);

            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "AlternativeFunction",
                structure.AlternativeFunction);

            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "DeviceAddress",
                0x00);

            List<int> structureIntervalIndexes = [];

            // Interval tuples are reduced to (Id, OutputsOverride), the same key as in the index
            // map; the indexer throws if a pair was never given an index.
            foreach (var intervalKey in structure.IntervalIds.Select(i => Tuple.Create(i.Item1, i.Item5)).Distinct())
            {
                structureIntervalIndexes.Add(selectedIntervalsIndexes[intervalKey]);
            }
            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "TimeRecordLength",
                structureIntervalIndexes.Count);

            // The offset is the number of time-record entries written before this structure;
            // lengths 3 and 2 give offsets 0 and 3, and tr ends at 5.
            _Definitions.DefStructures.SetValue(
                bufUserGroups,
                "TimeRecordOffset",
                tr);

            timeRecords.AddRange(structureIntervalIndexes);
            _Definitions.DefStructures.NextRecord();
            tr += structureIntervalIndexes.Count;
            // usrCount is the position of the next structure record; validation users later store
            // it in ValidFrom.
            usrCount += 1;
            Log(LogMessage.DEBUG, $"Structure: {structure}");
        }
        // Validation structures take group numbers above every optimizer group.
        groupNumber += 1;

        // Each composed validation set becomes one structure covering readers 1 to 16 with
        // Function 1. Its intervals are all selected entries whose Id is in the set, including
        // every OutputsOverride variant.
        foreach (var structure in valUserIntervalsComposed)
        {
            var intervalIndexes = new List<int>();
            var intList = selectedIntervals.Where(il => structure.Key.Contains(il.Id)).ToList();
            if (intList.Count > 0)
            {
                foreach (var i in intList)
                {
                    intervalIndexes.Add(selectedIntervalsIndexes[new Tuple<int, int>(i.Id, i.OutputsOverride)]);
                }
                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "GroupL",
                    groupNumber);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "GroupH",
                    0);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "ReaderL",
                    1);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "ReaderH",
                    16);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "Function",
                    1);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "AlternativeFunction",
                    0);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "DeviceAddress",
                    0);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "Flags",
                    0x00);
                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "TimeRecordLength",
                    intList.Count);

                _Definitions.DefStructures.SetValue(
                    bufUserGroups,
                    "TimeRecordOffset",
                    tr);

                timeRecords.AddRange(intervalIndexes);
                _Definitions.DefStructures.NextRecord();
                tr += intervalIndexes.Count;
                // SetOffset moves the users cursor back to saved records, so this step only works
                // after the user loop has finished. Every user with this set number gets the
                // structure's position in place of the placeholder 1.
                foreach (var u in userValIntListMap.Where(entry => entry.Item4 == structure.Value))
                {
                    _Definitions.DefUsers.SetOffset(u.Item2);
                    _Definitions.DefUsers.SetValue(
                        bufUserUsers,
                        "ValidFrom", usrCount);
                }
                groupNumber += 1;
                usrCount += 1;
            }
        }

        byte[] bufAutoFunctions = new byte[recordSize * options.AutomaticFunctions.Count];
        _Definitions.DefAutoFunctions.FirstRecord();
        // Functions with reader 0 sort after all the others (false before true) and are written
        // with reader range 1 to 1; automatic function records always have group 0.
        foreach (var af in options.AutomaticFunctions
            .OrderBy(f => f.Reader == 0)
            .ThenBy(f => f.Reader)
            .ThenBy(f => f.Function)
            )
        {
            var readerL = af.Reader;
            var readerH = af.Reader;
            if (af.Reader == 0)
            {
                readerL = 1;
                readerH = 1;
            }
            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "GroupL",
                0);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "GroupH",
                0);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "ReaderL",
                readerL);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "ReaderH",
                readerH);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "Function",
                (byte)af.Function);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "AlternativeFunction",
                0);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "DeviceAddress",
                0);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "Flags",
                0x00);

            // The timed anti pass back flag is set only for APB structures; otherwise it stays at
            // the zero from Flags.
            if (af.isApbStructure)
                _Definitions.DefAutoFunctions.SetValue(
                    bufAutoFunctions,
                    "FlagsTimedApbStructure",
                    255);

            List<int> structureIntervalIndexes = [];

            // Index lookups use the same (Id, OutputsOverride) key as the structures, and time
            // records continue from the running offset tr.
            foreach (var intervalKey in af.Intervals.Select(i => Tuple.Create(i.Item1, i.Item5)).Distinct())
            {
                structureIntervalIndexes.Add(selectedIntervalsIndexes[intervalKey]);
            }
            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "TimeRecordLength",
                structureIntervalIndexes.Count);

            _Definitions.DefAutoFunctions.SetValue(
                bufAutoFunctions,
                "TimeRecordOffset",
                tr);

            timeRecords.AddRange(structureIntervalIndexes);
            _Definitions.DefAutoFunctions.NextRecord();
            tr += structureIntervalIndexes.Count;
        }

        // Time records from structures, validation sets and automatic functions, in that order,
        // form one table of 2-byte interval indexes.
        if (timeRecords.Count > 16384)
            throw new FentevoExceptionBadData($"Too many time records ({timeRecords.Count} > 16384)");

        byte[] bufTimeRecords = new byte[timeRecords.Count * 2];
        _Definitions.DefTimeRecords.FirstRecord();
        foreach (var tRec in timeRecords)
        {
            _Definitions.DefTimeRecords.SetValue(
                bufTimeRecords,
                "IntervalId",
                tRec);
            _Definitions.DefTimeRecords.NextRecord();
        }
        progress?.Report(19, "Setting time");
        // Time is set first, then each table is cleared and rewritten after WaitForController. The
        // large users and names writes get child progress ranges of 40 and 20. The intervals are
        // sent last.
        this.WaitForController();
        this.SetTime(DateTime.Now);
        progress?.Report(20, "Clear users table");
        this.WaitForController();
        this.ClearTable(SDKV9Table.Users);
        progress?.Report(21, "Writing users");
        this.MemoryWrite(SDKV9Table.Users, 0, bufUserUsers, progress?.AttachChildProgress(40));
        Log(LogMessage.DEBUG, $"Users written.", nameof(SetData), DeviceId, 10);
        progress?.Report(61, "Clear structures");
        this.WaitForController();
        this.ClearTable(SDKV9Table.AccessControlStructures);
        progress?.Report(63, "Write structures");
        this.MemoryWrite(SDKV9Table.AccessControlStructures, 0, bufUserGroups, null);
        Log(LogMessage.DEBUG, $"Structures written.", nameof(SetData), DeviceId, 10);
        this.WaitForController();
        this.ClearTable(SDKV9Table.AutomaticFunctions);
        progress?.Report(65, "Write auto structures");
        this.MemoryWrite(SDKV9Table.AutomaticFunctions, 0, bufAutoFunctions, null);
        Log(LogMessage.DEBUG, $"automatic structures written.", nameof(SetData), DeviceId, 10);
        progress?.Report(67, "Clear time records");
        this.WaitForController();
        this.ClearTable(SDKV9Table.TimeRecords);
        progress?.Report(68, "Write time records");
        this.MemoryWrite(SDKV9Table.TimeRecords, 0, bufTimeRecords, null);
        Log(LogMessage.DEBUG, $"Time Records written.", nameof(SetData), DeviceId, 10);
        progress?.Report(70, "Clear table names");
        this.WaitForController();
        this.ClearTable(SDKV9Table.UserNames);
        progress?.Report(75, "Write names");
        this.MemoryWrite(SDKV9Table.UserNames, 0, bufUserNames, progress?.AttachChildProgress(20));
        Log(LogMessage.DEBUG, $"Names written.", nameof(SetData), DeviceId, 10);
        progress?.Report(95, "Write intervals");
        this.WaitForController();
        this.SetTimeIntervals(selectedIntervals);
        Log(LogMessage.DEBUG, $"Intervals written.", nameof(SetData), DeviceId, 10);
        progress?.Complete();
    }
}
