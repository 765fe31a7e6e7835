Placeholder for the game's Torlazo.pck, which is not part of this project.
