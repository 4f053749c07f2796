/*
 * Carries one row of an object hierarchy view: the node's identifiers and depth, its display name
 * and path, and view state flags for selection, search matching and expansion. The constructor
 * fills the data fields and derives IsScene once from the transform ids and generation. Every
 * property is a plain read-write wrapper over its field, so later changes to TransformId,
 * TransformParentId or Generation do not recompute IsScene. ToString prints every field except
 * isUiToolkit, for logging.
 */
using System;
using AltTester.AltTesterSDK.Driver;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

public class HierarchyElement
    {
        private int id;
        private string name;
        private string path;
        private int transformId;
        private int transformParentId;
        /// <summary>
        /// Depth of the node; zero, together with a parent id equal to the node's own id, marks a
        /// scene root.
        /// </summary>
        private int generation;
        private bool enabled;
        private bool selected;
        /// <summary>
        /// Set when the node satisfies the current search; Selected, Matched and Expanded are view
        /// state that the constructor leaves false.
        /// </summary>
        private bool matched;
        private bool expanded;
        private bool isScene;
        private bool isUiToolkit;

        public HierarchyElement(int id, string name, string path, int transformId, int transformParentId, int generation, bool enabled, bool isUiToolkit=false)
        {
            this.id = id;
            this.name = name;
            this.transformId = transformId;
            this.transformParentId = transformParentId;
            this.generation = generation;
            this.enabled = enabled;
            this.path = path;
            // A node counts as a scene only when it is its own parent at depth zero: ids 4 and 4
            // with generation 0 give true, while ids 4 and 4 with generation 1, or ids 4 and 2
            // with generation 0, give false.
            IsScene = (transformParentId == transformId && generation == 0);
            IsUiToolkit = isUiToolkit;
        }

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int TransformId
        {
            get { return transformId; }
            set { transformId = value; }
        }

        public int TransformParentId
        {
            get { return transformParentId; }
            set { transformParentId = value; }
        }

        public int Generation
        {
            get { return generation; }
            set { generation = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public bool Matched
        {
            get { return matched; }
            set { matched = value; }
        }

        public bool Expanded
        {
            get { return expanded; }
            set { expanded = value; }
        }

        public bool IsScene
        {
            get { return isScene; }
            set { isScene = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public bool IsUiToolkit { get => isUiToolkit; set => isUiToolkit = value; }

        public override string ToString()
        {
            return "HierarchyElement: "
                   + $"Id={id}, "
                   + $"Name='{name}', "
                   + "Path='" + path + "', "
                   + $"TransformId={transformId}, "
                   + $"TransformParentId={transformParentId}, "
                   + $"Generation={generation}, "
                   + $"Enabled={enabled}, "
                   + $"Selected={selected}, "
                   + $"Matched={matched}, "
                   + $"Expanded={expanded}, "
                   + $"IsScene={isScene}";
        }
    }
