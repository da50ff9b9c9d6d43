// Stand-in for the game (Mount & Blade II: Bannerlord): TaleWorlds.SaveSystem, the loader of saved objects.
// Not the game itself: only the members the mod reaches, each doing a small real version of its work.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TaleWorlds.SaveSystem
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SaveablePropertyAttribute : Attribute
    {
        /// <summary>
        /// The save id passed in is dropped here, while the game's attribute keeps it as the
        /// member's save id.
        /// </summary>
        public SaveablePropertyAttribute(int localSaveId)
        {
        }
    }

    internal enum SavedMemberType
    {
        Field,
        CustomStruct
    }
}

namespace TaleWorlds.SaveSystem.Load
{
    public class LoadData
    {
    }

    /// <summary>A saved object: its members are read into Target; struct members come from its child structs.</summary>
    public class ObjectLoadData
    {
        private readonly List<ObjectLoadData> _childStructs = new List<ObjectLoadData>();
        private readonly List<MemberLoadData> _memberValues = new List<MemberLoadData>();

        public object Target { get; }

        public ObjectLoadData(object target)
        {
            Target = target;
        }

        public ObjectLoadData AddChildStruct(object target)
        {
            var child = new ObjectLoadData(target);
            _childStructs.Add(child);
            return child;
        }

        public void AddField(string fieldName, object value) => _memberValues.Add(new MemberLoadData(this, fieldName, SavedMemberType.Field, value));

        public void AddStructField(string fieldName, int childStructIndex) => _memberValues.Add(new MemberLoadData(this, fieldName, SavedMemberType.CustomStruct, childStructIndex));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Read()
        {
            foreach (ObjectLoadData child in _childStructs)
            {
                child.Read();
            }
            foreach (MemberLoadData member in _memberValues)
            {
                member.Read();
                if (member.SavedMemberType == SavedMemberType.CustomStruct)
                {
                    member.SetCustomStructData(_childStructs[(int)member.Data].Target);
                }
            }
        }
    }

    internal class MemberLoadData
    {
        private readonly ObjectLoadData _owner;
        private readonly string _fieldName;

        public SavedMemberType SavedMemberType { get; }

        public object Data { get; }

        public MemberLoadData(ObjectLoadData owner, string fieldName, SavedMemberType savedMemberType, object data)
        {
            _owner = owner;
            _fieldName = fieldName;
            SavedMemberType = savedMemberType;
            Data = data;
        }

        public void Read()
        {
            if (SavedMemberType == SavedMemberType.Field)
            {
                SetValue(Data);
            }
        }

        public void SetCustomStructData(object value) => SetValue(value);

        private void SetValue(object value) => _owner.Target.GetType().GetField(_fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(_owner.Target, value);
    }
}
