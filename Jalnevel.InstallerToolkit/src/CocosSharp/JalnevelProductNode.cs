/*
 * Gives every array node a sprite, a per-node texture cache and three image states, selected,
 * overlapping and plain, each with an assigned and an unassigned file. Subclasses set the six file
 * names, call setupImages to create the sprite and load textures, and supply the three image
 * setters and the assignment test. setImageBasedOnStatus decides which setter runs, and changes to
 * selected or Rotation raise PropertyChanged for bound views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CocosSharp;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit.CocosSharp
{
    /// <summary>
    /// I.e. CCNode, the base class for Inverters and Batteries
    /// </summary>
    public abstract class JalnevelProductNode : CCNode, INotifyPropertyChanged
    {
        /// <summary>
        /// Keyed by file name and held per node; setSpriteImage and setupTexture both fill it, so
        /// each file is loaded at most once per node.
        /// </summary>
        protected Dictionary<String, CCTexture2D> textures = new Dictionary<string, CCTexture2D>();


        // These are all of the image files that could need to be used for rendering the array
        protected string unselected_unscanned_filename;
        protected string unselected_scanned_filename;
        protected string selected_unscanned_filename;
        protected string selected_scanned_filename;
        protected string overlap_unscanned_filename;
        protected string overlap_scanned_filename;

        /// <summary>
        /// Copy of the angle set through this class's Rotation, which the overlap checks read back.
        /// </summary>
        private float local_rotation;

        /// <summary>
        /// Null until setupImages runs, so the image setters can't be used before then.
        /// </summary>
        public CCSprite sprite;

        public int id;
        private bool isSelected;
        /// <summary>
        /// Written by the scene's overlap check; it only changes the image while the node isn't
        /// selected.
        /// </summary>
        public bool overlapDetected;
        public float OriginalPositionX;
        public float OriginalPositionY;
        public float OriginalRotation;

        public bool selected
        {
            get
            {
                return isSelected;
            }
            set
            {
                // Raises PropertyChanged only on a real change, so the constructor's false, equal
                // to the default, raises nothing.
                if (isSelected == value)
                {
                    return;
                }
                isSelected = value;
                OnPropertyChanged("selected");
            }
        }

        /// <summary>
        /// Hides CCNode.Rotation rather than overriding it: code holding a JalnevelProductNode
        /// reference reads local_rotation, while setting through a CCNode reference skips the copy
        /// and the event.
        /// </summary>
        public float Rotation
        {
            get
            {
                return local_rotation;
            }
            set
            {
                if (local_rotation == value)
                {
                    return;
                }
                // Forwards to the node so the drawn angle changes too.
                base.Rotation = value;
                local_rotation = value;
                OnPropertyChanged("Rotation");
            }
        }

        public abstract bool isPopulated();

        public abstract string currentSerialNumber();

        public JalnevelProductNode(int id)
        {
            this.id = id;
            selected = false;
        }

        public void setupImages()
        {
            // The sprite starts with the unselected unassigned file, so subclasses must set the
            // file names first.
            sprite = new CCSprite(unselected_unscanned_filename);

            setupTexture(unselected_unscanned_filename);
            setupTexture(unselected_scanned_filename);
            setupTexture(selected_unscanned_filename);
            setupTexture(selected_scanned_filename);
            setupTexture(overlap_unscanned_filename);
            setupTexture(overlap_scanned_filename);
        }

        public void setSpriteImage(String imageName)
        {
            // Loads any file not yet cached, so names beyond the six set up also work.
            if (!textures.ContainsKey(imageName))
            {
                textures[imageName] = (new CCTexture2D(imageName));
            }
            sprite.Texture = textures[imageName];
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Set Sprite Image");
        }

        public void setSpriteTexture(CCTexture2D imageTexture)
        {
            sprite.Texture = imageTexture;
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Set Sprite Image");
        }

        public void setupTexture(string imageName)
        {
            if (!textures.ContainsKey(imageName))
            {
                textures[imageName] = new CCTexture2D(imageName);
            }
        }

        public abstract void setUnselectedImage();

        public abstract void setSelectedImage();

        public abstract void setOverlapImage();


        private void setImageBasedOnSelected()
        {
            if (selected)
            {
                setSelectedImage();
            }
            else
            {
                setUnselectedImage();
            }
        }

        public void setImageBasedOnStatus()
        {
            // Selection beats overlap: a selected node shows its selected image even while it
            // clashes.
            if (overlapDetected && !selected)
            {
                setOverlapImage();
            }
            else if (selected)
            {
                setSelectedImage();
            }
            else
            {
                setUnselectedImage();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(String propertyName)
        {
            // The handler is copied first so a subscriber removed between the check and the call
            // can't leave it null.
            PropertyChangedEventHandler propertyChangedEventHandler = this.PropertyChanged;
            if (propertyChangedEventHandler != null)
            {
                propertyChangedEventHandler((Object)this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
