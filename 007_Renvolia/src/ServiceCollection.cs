using System.Collections;namespace Renvolia.Injection;public sealed class ServiceCollection : IServiceCollection{private List<ServiceDescriptor> Services { get; } = new();public ServiceCollection(){}public ServiceCollection(IEnumerable<ServiceDescriptor> copy){this.AddRange(copy);}
/// <summary>Returns an enumerator that can be used to iterate through the collection.</summary>
    public IEnumerator<ServiceDescriptor> GetEnumerator(){return this.Services.GetEnumerator();}IEnumerator IEnumerable.GetEnumerator(){return GetEnumerator();}public void AddRange(IEnumerable<ServiceDescriptor> services){Contract.NotNull(services);if (services is ServiceCollection coll){foreach (var item in coll.Services){this.Add(item);}}else{foreach (var item in services){this.Add(item);}}}
/// <summary>Adds an item to the <see cref="T:System.Collections.Generic.ICollection`1"/>.</summary>
/// <param name="item">The object to add to the <see cref="T:System.Collections.Generic.ICollection`1"/>.</param><exception cref="T:System.NotSupportedException">The <see cref="T:System.Collections.Generic.ICollection`1"/> is read-only. </exception>
    public void Add(ServiceDescriptor item){Contract.NotNull(item);this.Services.Add(item);}
/// <summary>Removes all items from the <see cref="T:System.Collections.Generic.ICollection`1"/>.</summary>
/// <exception cref="T:System.NotSupportedException">The <see cref="T:System.Collections.Generic.ICollection`1"/> is read-only. </exception>
    public void Clear(){this.Services.Clear();}
/// <summary>Determines whether the <see cref="T:System.Collections.Generic.ICollection`1"/> contains a specific value.</summary>
/// <returns>true if <paramref name="item"/> is found in the <see cref="T:System.Collections.Generic.ICollection`1"/>; otherwise, false.</returns>
/// <param name="item">The object to locate in the <see cref="T:System.Collections.Generic.ICollection`1"/>. </param>
    public bool Contains(ServiceDescriptor item){Contract.NotNull(item);return this.Services.Contains(item);}
/// <summary>Checks if the collection already contains a matching service</summary>
    public bool Contains(Type type, string? name = null){Contract.NotNull(type);foreach (var d in this.Services){if (d.ServiceType != type) continue;if (name != null && !string.Equals(d.Name, name)) continue;return true;}return false;}
/// <summary>Copies the elements of the <see cref="T:System.Collections.Generic.ICollection`1"/> to an <see cref="T:System.Array"/>, starting at a particular <see cref="T:System.Array"/> index.</summary>
/// <param name="array">The one-dimensional <see cref="T:System.Array"/> that is the destination of the elements copied from <see cref="T:System.Collections.Generic.ICollection`1"/>. The <see cref="T:System.Array"/> must have zero-based indexing. </param>
/// <param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins. </param>
    public void CopyTo(ServiceDescriptor[] array, int arrayIndex){this.Services.CopyTo(array, arrayIndex);}
/// <summary>Removes the first occurrence of a specific object from the <see cref="T:System.Collections.Generic.ICollection`1"/>.</summary>
/// <returns>true if <paramref name="item"/> was successfully removed from the <see cref="T:System.Collections.Generic.ICollection`1"/>; otherwise, false. This method also returns false if <paramref name="item"/> is not found in the original <see cref="T:System.Collections.Generic.ICollection`1"/>.</returns>
/// <param name="item">The object to remove from the <see cref="T:System.Collections.Generic.ICollection`1"/>. </param><exception cref="T:System.NotSupportedException">The <see cref="T:System.Collections.Generic.ICollection`1"/> is read-only. </exception>    
    public bool Remove(ServiceDescriptor item){Contract.NotNull(item);return this.Services.Remove(item);}
/// <summary>Gets the number of elements contained in the <see cref="T:System.Collections.Generic.ICollection`1"/>.</summary>
/// <returns>The number of elements contained in the <see cref="T:System.Collections.Generic.ICollection`1"/>.</returns>
    public int Count => this.Services.Count;public bool IsReadOnly => false;int IList<ServiceDescriptor>.IndexOf(ServiceDescriptor item){Contract.NotNull(item);return this.Services.IndexOf(item);}void IList<ServiceDescriptor>.Insert(int index, ServiceDescriptor item){Contract.NotNull(item);this.Services.Insert(index, item);}void IList<ServiceDescriptor>.RemoveAt(int index){this.Services.RemoveAt(index);}public ServiceDescriptor this[int index]{get => this.Services[index];set => this.Services[index] = Contract.ValueNotNull(value);}}
