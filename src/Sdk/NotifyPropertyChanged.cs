/*
 * Serves as a base for bindable objects: it raises PropertyChanged when a value actually changes
 * and can remember each property's first value before any change. Derived setters call
 * OnPropertyChanged with a ref to their backing field. That call compares, assigns and notifies,
 * and it saves the old value only when IsTracked is overridden to true and a handler is attached.
 * Reset writes saved values back through public property setters found by reflection, and
 * ClearTrack drops saved values without restoring them. Saved values live in one dictionary per
 * instance, keyed by property name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorroRia.Sdk
{
    /// <summary>
    /// 定义一个属性通知事件抽象类
    /// </summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        /// <summary>
        /// 定义一个<see cref="ConcurrentDictionary{TKey, TValue}">字典</see>，其中<see cref="string">键</see>表示跟踪属性的名称，<see cref="object">值</see>保存属性的原始值
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _tracked;

        /// <summary>
        /// 初始化<see cref="NotifyPropertyChanged">属性通知事件抽象类</see>的实例
        /// </summary>
        protected NotifyPropertyChanged()
        {
            // Names are compared ignoring case, so "Name" and "name" share one saved entry, and
            // the key keeps the casing first stored.
            _tracked = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 判断当前实例是否绑定数据<see cref="string">属性名称</see>的方法
        /// </summary>
        /// <value>
        /// 方法返回<see cref="T:System.Boolean">值</see>表示当前实例是否已绑定数据属性名
        /// <para>若<see langword="true"/>表示已绑定数据属性名，<see langword="false"/>为未绑定</para>
        /// </value>
        protected bool IsBinded => PropertyChanged is not null;

        /// <summary>
        /// 当在派生类中被重写时，判断当前实例是否追踪<see cref="string"/>属性名称
        /// </summary>
        /// <returns>
        /// 方法返回<see cref="T:System.Boolean">值</see>表示当前实例是否已启用数据属性名的追踪模式
        /// <para>若<see langword="true"/>表示已追踪数据属性名，<see langword="false"/>为未追踪</para>
        /// </returns>
        protected virtual bool IsTracked { get; }

        /// <summary>
        /// 获取<see cref="NotifyPropertyChanged">属性通知事件抽象类</see>已追踪属性的数量
        /// </summary>
        public int TrackedCount => _tracked.Count;



        /// <summary>
        /// 定义一个含有属性名称的属性改变时发生的事件
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;



        /// <summary>
        /// 属性发生改变时引发的 <see cref="PropertyChanged">事件</see>
        /// </summary>
        /// <param name="propertyName">已改变属性的<see cref="string">名称或键</see></param>
        protected internal virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
            // If no handler is attached, nothing is raised.
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// 属性发生变化并封装当前<see cref="string">属性</see>引发的<see cref="PropertyChanged">事件</see>
        /// </summary>
        /// <typeparam name="TValue">变量的数据类型</typeparam>
        /// <param name="field">需要改变的属性，可为<see cref="object">任意对象</see></param>
        /// <param name="value">改变的值字段，可为<see cref="object">任意对象</see></param>
        /// <param name="propertyName">引发属性的<see cref="string">名称</see></param>
        protected virtual bool OnPropertyChanged<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null!)
        {
            // object.Equals treats two nulls as equal, so a setter given the value it already
            // holds returns false without notifying or tracking. When a change is tracked,
            // GetOrAdd keeps only the first old value: setting "a" to "b" and then to "c" leaves
            // "a" saved.
            if (!object.Equals(field, value))
            {
                // 判断是否为追踪属性抽象处理逻辑且启用绑定功能
                if (IsTracked && IsBinded)
                    _tracked.GetOrAdd(propertyName, field!);

                // The field is assigned before notifying, so handlers that read the property see
                // the new value.
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }



        /// <summary>
        /// 当在派生类中被重写时，将属性值恢复到 <see cref="NotifyPropertyChanged">基类</see> 最初改变之前保存的值
        /// </summary>
        public virtual void Reset()
        {
            // With IsTracked false (the default getter returns false), nothing is restored or
            // cleared.
            if (IsTracked)
            {
                Type type = GetType();

                foreach (KeyValuePair<string, object> keyValue in _tracked)
                {
                    PropertyInfo? property = type.GetProperty(keyValue.Key);
                    // SetValue runs the property's setter, which goes back through
                    // OnPropertyChanged and raises the event, and GetOrAdd leaves the existing
                    // saved value in place. Names with no matching public property are skipped.
                    property?.SetValue(this, keyValue.Value);
                }

                // Clearing after the loop discards the saved originals, so tracking starts fresh
                // from the restored values.
                _tracked.Clear();
            }
        }

        /// <summary>
        /// 当在派生类中被重写时，将属性值恢复到 <see cref="NotifyPropertyChanged">基类</see> 最初改变之前保存的值
        /// </summary>
        /// <param name="propertyName">改变的属性名称</param>
        public virtual void Reset(string propertyName)
        {
            // Only a name that has a saved value is restored. Its entry stays in the dictionary
            // after the setter runs.
            if (IsTracked && _tracked.TryGetValue(propertyName, out object? value))
            {
                PropertyInfo? property = GetType().GetProperty(propertyName);
                property?.SetValue(this, value);
            }
        }

        /// <summary>
        /// 当在派生类中被重写时，清除追踪模式中保存到 <see cref="NotifyPropertyChanged">基类属性</see> 中的属性值
        /// </summary>
        public virtual void ClearTrack()
        {
            if (IsTracked)
            {
                _tracked.Clear();
            }
        }

        /// <summary>
        /// 当在派生类中被重写时，根据<paramref name="propertyName">属性名称</paramref>清除追踪模式中保存到 <see cref="NotifyPropertyChanged">基类对象</see> 上的属性值
        /// </summary>
        /// <param name="propertyName">清除的属性名称</param>
        public virtual void ClearTrack(string propertyName)
        {
            if (IsTracked)
            {
                // Removing a name that has no entry does nothing.
                _tracked.TryRemove(propertyName, out _);
            }
        }

        /// <summary>
        /// 当在派生类中被重写时，判断当前基类属性名称是否在追踪状态下保存了所有关联的属性原始值，在<see cref="IsTracked"/>未启用追踪模式下永远为 <see langword="false"/>
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        /// <returns>保存返回 <see langword="true"/>，否则返回 <see langword="false"/></returns>
        public virtual bool IsTrack(string propertyName)
        {
            // This returns true only while a first value is saved for the name, meaning the
            // property changed since the last clear or full reset.
            return IsTracked && _tracked.ContainsKey(propertyName);
        }
    }
}
