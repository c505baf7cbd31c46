using mdsUnitsLib;
using Serilog;
using System;

namespace FenroNia;

static class CommonCadInterop
{
    /// <summary>
    /// Безопасный вызов метода CommonCadDocument.HandleToObject - получение объекта CADM по хэндлу.
    /// </summary>
    /// <param name="doc">CommonCadDocument</param>
    /// <param name="hndl">Хэндл объекта</param>
    /// <param name="nanoObject">Объект CADM (тип зависит от проекта CADM)</param>
    /// <returns>True, если получилось получить объект, и false в противном случае</returns>
    public static bool TryGetObjectByHandle(dynamic doc, string hndl, out dynamic nanoObject)
    {
        // Any exception from the COM call, including one caused by an unknown handle, becomes
        // false with a null object.
        try
        {
            nanoObject = doc.HandleToObject(hndl);
        }
        catch (Exception)
        {
            nanoObject = null;
            return false;
        }
        // True only means the call did not throw; the returned object may still be null.
        return true;
    }

    /// <summary>
    /// Безопасный вызов метода CommonCadDocument.ObjectIDToObject - получение объекта CADM по Id объекта.
    /// </summary>
    /// <param name="doc">CommonCadDocument</param>
    /// <param name="objectId">Id объекта</param>
    /// <param name="nanoObject">Объект CADM (тип зависит от проекта CADM)</param>
    /// <returns>True, если получилось получить объект, и false в противном случае</returns>
    public static bool TryGetObjectByObjectId(dynamic doc, long objectId, out dynamic nanoObject)
    {
        try
        {
            nanoObject = doc.ObjectIDToObject(objectId);
        }
        catch (Exception)
        {
            nanoObject = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Безопасный вызов свойства Element объекта CADM - получение элемента объекта.
    /// </summary>
    /// <param name="ent">Объект CADM</param>
    /// <param name="elem">Элемент CADM</param>
    /// <returns>True, если получилось получить объект, и false в противном случае</returns>

    public static bool TryGetElement(dynamic ent, out dynamic elem)
    {
        elem = null;
        try
        {
            elem = ent.Element;
        }
        catch { /* Возможно данного свойства нет - это штатное поведение */ }

        // Success requires a non-null result, so an object whose Element property is null counts
        // as having no element.
        return elem != null;
    }

    /// <summary>
    /// Безопасный вызов свойства Element объекта CADM и безопасный поиск подэлемента с указанным идентификатором.
    /// </summary>
    /// <param name="ent">Объект CADM</param>
    /// <param name="elementId">Идентификатор выбранного элемента</param>
    /// <param name="element">Элемент CADM</param>
    /// <returns>True, если получилось получить объект, и false в противном случае</returns>
    public static bool TryGetElement(dynamic ent, int elementId, out dynamic element)
    {
        try
        {
            // A non-positive elementId means "no sub-element": the object's own element is
            // returned unchanged.
            if (TryGetElement(ent, out element) && elementId > 0)
            {
                // The element is replaced by the search result, so a missing id yields null and
                // the method returns false even though the object had an element.
                element = FindSubElementById(element, elementId);
            }
        }
        catch
        {
            element = null;
        }

        return element != null;
    }
    /// <summary>
    /// Search for subelement by name
    /// </summary>
    /// <param name="rootElement">Root element in search</param>
    /// <param name="subElementName">Name of subelement</param>
    /// <returns>subelement</returns>
    public static Element? FindSubElement(Element? rootElement, string subElementName)
    {
        try
        {
            // Only direct children are compared, unlike FindSubElementById, which descends the
            // whole tree. A null root throws here and is logged, giving null.
            foreach (Element subElement in rootElement.SubElements)
            {
                // Names match case-insensitively with invariant culture, so "Body" and "BODY" find
                // the same sub-element; the first match in collection order is returned.
                if (string.Equals(subElement.Name, subElementName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return subElement;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка доступа к элементу");
        }

        return null;
    }

    /// <summary>
    /// Поиск подэлемента по его идентификатору
    /// </summary>
    /// <param name="rootElement">Корневой элемент поиска</param>
    /// <param name="elementId">Идентификатор искомого элемента</param>
    /// <returns>Найденный подэлемент или null</returns>
    public static Element FindSubElementById(Element rootElement, int elementId)
    {
        // Any COM failure while walking the tree ends the search silently with null, including
        // failures deep in a subtree that abort the remaining siblings.
        try
        {
            foreach (Element subElement in rootElement.SubElements)
            {
                if (subElement.ElementId == elementId)
                {
                    return subElement;
                }

                // Depth-first search: each child's whole subtree is searched before its next
                // sibling, so the first match in that order wins if ids repeat. Recursion depth
                // equals the tree depth.
                var matching = FindSubElementById(subElement, elementId);
                if (matching != null)
                {
                    return matching;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Безопасный доступ к подэлементу элемента по имени.
    /// </summary>
    /// <param name="rootElement">Элемент</param>
    /// <param name="subElementName">Имя подэлемента</param>
    /// <param name="subElement">Найденный подэлемент</param>
    /// <returns>Найден ли подэлемент</returns>
    public static bool TryGetSubElement(Element rootElement, string subElementName, out Element subElement)
    {
        subElement = null;
        try
        {
            // A missing name may either throw or return null; both are reported as false.
            subElement = rootElement.SubElements.Item(subElementName);
        }
        catch { /* Возможно, данного подэлемента нет - это штатное поведение */ }

        return subElement != null;
    }

    /// <summary>
    /// Обращение к параметру элемента по имени
    /// </summary>
    /// <param name="element">Элемент</param>
    /// <param name="parameterName">Имя параметра</param>
    /// <param name="parameter">значение параметра</param>
    /// <returns>найдены ли данные о параметре</returns>
    public static bool TryGetParameter(Element element, string parameterName, out parameter parameter)
    {
        parameter = null;
        try
        {
            // As with sub-elements, a thrown lookup and a null result are both reported as false.
            parameter = element.Parameters.Item(parameterName);
        }
        catch { }

        return parameter != null;
    }

}
