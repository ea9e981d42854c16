/*
 * Copies an object by reflection over its public fields. Fields whose type implements ICloneable
 * are cloned, and the rest are copied as they are. List or dictionary fields then get their
 * ICloneable elements cloned one by one. The object's type needs a public parameterless
 * constructor.
 */
using System;
using System.Collections;

namespace torrelio.MicroFlow.Model.Util
{
    public class CustomClonable : ICloneable
    {
        #region ICloneable Members
        public object Clone()
        {

            return this.Clone(this);

        }
        #endregion

        public object Clone(object cloneableObj)
        {

            object cloneableObject = Activator.CreateInstance(cloneableObj.GetType());

            // Both field arrays come from the same runtime type, so index i names the same field
            // in each. Properties are never visited because their backing fields are not public.
            System.Reflection.FieldInfo[] fieldInfo =
                cloneableObject.GetType().GetFields();

            int i = 0;

            foreach (System.Reflection.FieldInfo fi in cloneableObj.GetType().GetFields())
            {
                if (fi.FieldType.GetInterface("ICloneable", true) != null)
                {
                    ICloneable icloneableObject = (ICloneable)fi.GetValue(cloneableObj);

                    if (icloneableObject != null)
                    {
                        // A null ICloneable field is skipped and stays null in the copy. A string
                        // field also lands here, and string.Clone returns the same instance.
                        fieldInfo[i].SetValue(cloneableObject, icloneableObject.Clone());
                    }
                }
                else
                {
                    fieldInfo[i].SetValue
                        (cloneableObject, fi.GetValue(cloneableObj));
                }

                // A collection copied by reference above is replaced by a copy of its own, so the
                // elements cloned here do not change the source object; a null one stays null.
                if (fi.FieldType.GetInterface("IEnumerable", true) != null && fi.GetValue(cloneableObj) != null)
                {
                    IEnumerable collection = (IEnumerable)fi.GetValue(cloneableObj);

                    // A string field passes the IEnumerable test but is neither IList nor
                    // IDictionary, so nothing more happens to it.
                    Type IListType = fieldInfo[i].FieldType.GetInterface("IList", true);

                    Type IDictionaryType = fieldInfo[i].FieldType.GetInterface("IDictionary", true);

                    int j = 0;

                    if (IListType != null)
                    {
                        IList list =
                            (IList)fieldInfo[i].GetValue(cloneableObject);
                        // Example: a List<T> field fails the ICloneable test and is shared, so a
                        // new list of the same type is built from its items. An array field was
                        // already copied by Array.Clone, so that copy is used as it is. Elements
                        // are then replaced by position j.
                        if (ReferenceEquals(list, collection))
                            fieldInfo[i].SetValue(cloneableObject, list = (IList)Activator.CreateInstance(list.GetType(), collection));

                        foreach (object obj in collection)
                        {
                            if (obj.GetType().GetInterface("ICloneable", true) != null)
                            {
    
                                ICloneable icloneableObject = (ICloneable)obj;

                                list[j] = icloneableObject.Clone();
                            }

                            j++;
                        }
                    }
                    else if (IDictionaryType != null)
                    {
                        IDictionary list =
                            (IDictionary)fieldInfo[i].GetValue(cloneableObject);
                        if (ReferenceEquals(list, collection))
                            fieldInfo[i].SetValue(cloneableObject, list = (IDictionary)Activator.CreateInstance(list.GetType(), collection));

                        j = 0;

                        foreach (DictionaryEntry de in (IDictionary)collection)
                        {
                            if (de.Value.GetType().GetInterface("ICloneable", true) != null)
                            {

                                ICloneable icloneableObject = (ICloneable)de.Value;

                                // Each cloned value is stored under its original key, replacing
                                // the shared value in the copy.
                                list[de.Key] = icloneableObject.Clone();
                            }

                            j++;
                        }
                    }
                }
                i++;
            }

            return cloneableObject;

        }
    }
}
